/*
 * Finds named option values in a command-line array, trying each option name with each allowed
 * prefix. A value option may appear as /name:value or as /name followed by its value in the next
 * argument. A flag option only needs to be present and yields the string "true". Quotes around a
 * value are stripped, and null means the option was not found.
 */
using System;
using System.Linq;


namespace garretec.cloud.io.Program
{
    internal class ArgumentParser
    {
        private readonly string[] _args;
        private readonly StringComparison _comparisonType;
        private readonly string[] _prefixes;


        public ArgumentParser(string[] prefixes, string[] args, StringComparison comparisonType)
        {
            _prefixes = prefixes;
            _args = args;
            _comparisonType = comparisonType;
        }


        /// <summary>
        /// Options are tried in the given order and the first one found wins, so a long name given
        /// before its short form takes priority.
        /// </summary>
        public string Parse(bool isBooleanOption, params string[] options)
        {
            return Parse(_prefixes, _args, _comparisonType, isBooleanOption, options);
        }


        private string Parse(string[] prefixes, string[] args, StringComparison comparisonType, bool isBooleanOption, params string[] options)
        {
            string value = null;

            foreach (var option in options)
                if (option != null)
                {
                    var possibleOptions = prefixes.Select(x => x + option).ToArray();

                    foreach (var possibleOption in possibleOptions)
                    {
                        // For a flag the next-argument lookup is skipped when the flag is absent,
                        // and a found flag breaks out first, so a word after a flag is never taken
                        // as its value.
                        if (isBooleanOption)
                        {
                            // Boolean options don't have values, their presence means true
                            value = args
                                .SkipWhile(i => !string.Equals(i, possibleOption, comparisonType))
                                .FirstOrDefault();

                            if (value != null)
                                value = "true";
                            else
                                continue;
                        }
                        else
                        {
                            value = args
                                .SkipWhile(i => !i.StartsWith(possibleOption + ":", comparisonType))
                                .FirstOrDefault();

                            // Cuts off the prefix, the name and the colon. For example, with
                            // prefix "/" and name "File", "/File:a.txt" yields "a.txt", while
                            // "/File:" yields an empty string that still counts as found.
                            value = value?.Substring((possibleOption + ":").Length, value.Length - (possibleOption + ":").Length);
                        }

                        if (value != null)
                            break;


                        // Value given as the argument following the option
                        value = args
                            .SkipWhile(i => !string.Equals(i, possibleOption, comparisonType))
                            .Skip(1)
                            .FirstOrDefault();

                        if (value != null)
                            break;
                    }

                    // Only one leading and one trailing quote are removed, each on its own, so a
                    // value written as "a b" in quotes becomes a b.
                    if (value != null && value.StartsWith("\""))
                        value = value.Substring(1);

                    if (value != null && value.EndsWith("\""))
                        value = value.Substring(0, value.Length - 1);

                    if (value != null)
                        return value;
                }

            return null;
        }
    }
}
