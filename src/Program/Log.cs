/*
 * Sends both debug and error output to standard error, leaving standard output for command
 * results.
 */
using System;

namespace garretec.cloud.io.Program
{
	class Log : ILog
	{
        public System.IO.TextWriter DebugWriter => Console.Error;
		public System.IO.TextWriter ErrorWriter => Console.Error;

		public void Debug(object obj)
		{
			//this has to go to stderr
			Console.Error.WriteLine(obj);
		}

		public void Error(object obj)
		{
			Console.Error.WriteLine(obj);
		}
	}
}
