/*
 * Demonstrates the file logger. It takes one log file path, writes a header row, two messages and
 * a wrapped exception, then prints the whole log to the console. A failed constructor surfaces as
 * an ApplicationException and ends the run with exit code 1.
 */
using System;
using System.IO;
using Zensaro.Core.Common;
using Zensaro.Core.Logging.Base;

namespace Zensaro.Core.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument, the log path, is accepted; anything else prints usage and
            // returns 1.
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: dotnet run --project example -- <path to a log file>");
                return 1;
            }

            SingleFileLogger logger;
            try
            {
                logger = new SingleFileLogger(args[0]);
            }
            catch (ApplicationException Ex)
            {
                Console.WriteLine(Ex.Message + " " + Ex.InnerException.Message);
                return 1;
            }

            logger.SetHeader("Time\tMessage\tCategory\tSeverity");
            logger.Write("Example started", Category.General, Severity.Info);
            logger.Write("Record 42 has no owner", Category.Data, Severity.Warning);
            try
            {
                try
                {
                    throw new InvalidOperationException("The file is locked");
                }
                catch (Exception Ex)
                {
                    // Wrapping gives the logged exception an inner one, so the log gets the inner
                    // message on its own line before the outer one, which carries the context
                    // text.
                    throw new ApplicationException("Saving failed", Ex);
                }
            }
            catch (Exception Ex)
            {
                logger.Write(Ex, Severity.Error, "While saving record 42");
            }

            Console.Write(File.ReadAllText(logger.LogFilePath));
            return 0;
        }
    }
}
