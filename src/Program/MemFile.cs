/*
 * Reads and writes text either from a disk file or, when the path starts with mem:, from a named
 * memory-mapped file shared between processes. Writer and reader guard the map with a named mutex
 * derived from the map name, e.g. name cred uses mutex credmutex.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace garretec.cloud.io.Program
{
    internal static class MemFile
    {
        private static readonly string MemPathToken = "mem:";

        public static void WriteAllTextTo(string path, string content)
        {
            // The prefix check ignores case, so MEM:cred and mem:cred both address the map named
            // cred.
            if (path.StartsWith(MemPathToken, StringComparison.OrdinalIgnoreCase))
            {
                //strip off the token and do it
                WriteAllText(path.Substring(MemPathToken.Length), content);
            }
            else
            {
                File.WriteAllText(path, content);
            }
        }

        public static string ReadAllTextFrom(string path)
        {
            if (path.StartsWith(MemPathToken, StringComparison.OrdinalIgnoreCase))
            {
                //strip off the token and do it
                return ReadAllText(path.Substring(MemPathToken.Length));
            }
            else
            {
                return File.ReadAllText(path);
            }
        }



        /// <summary>
        /// The returned map must stay undisposed while readers need it, since a map created with
        /// CreateNew exists only while some handle to it is open.
        /// </summary>
        public static MemoryMappedFile WriteAllText(string name, string content)
        {
            Mutex? m = null;
            try
            {
                if (!Mutex.TryOpenExisting(name + "mutex", out m))
                {
                    m = new Mutex(
                        false//not owned yet: WaitOne below takes it
                        , name + "mutex"
                        , out _
                    );
                }

                m.WaitOne();

                // For example abc asks for 3 bytes and an empty string for 1.
                var mm = MemoryMappedFile.CreateNew(
                    name
                    , Math.Max(1, Encoding.UTF8.GetByteCount(content)) //the writer below writes UTF-8; a map needs at least one byte
                );

                using (var s = mm.CreateViewStream())
                {
                    using (var w = new StreamWriter(s))
                    {
                        w.Write(content);
                    }
                }

                return mm;
            }
            finally
            {
                // Released after the map is written so a waiting reader can proceed.
                m?.ReleaseMutex();
            }
            
        }

        public static string ReadAllText(string name)
        {
            Mutex? m = null;
            try
            {
                if (!Mutex.TryOpenExisting(name + "mutex", out m))
                {
                    m = new Mutex(
                        false//not owned yet: WaitOne below takes it
                        , name + "mutex"
                        , out _
                    );
                }

                m.WaitOne();

                using (var mm = MemoryMappedFile.OpenExisting(name))
                {
                    using (var s = mm.CreateViewStream())
                    {
                        using (var r = new StreamReader(s))
                        {
                            // The view can be longer than the text, and the extra bytes read as
                            // trailing NUL characters that are trimmed off.
                            return r.ReadToEnd().TrimEnd('\0'); //the 0 is for padding
                        }
                    }
                }
            }
            finally
            {
                // Released on every path, including when the map does not exist and OpenExisting
                // throws.
                m?.ReleaseMutex();
            }
            
        }

    }
}
