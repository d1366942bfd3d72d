/*
 * Static logger that writes timestamped lines to standard error, or appends them to one file when
 * Initialise is given a directory. Until Initialise succeeds, every Log overload returns at once
 * and nothing is written. Each overload builds and writes its text under one shared lock, so lines
 * from concurrent callers do not interleave. WriteLog indents every continuation line by four
 * spaces, so multi-line errors and stack traces stay grouped under their header line.
 */
using Almebex.Bcl.Logging;
using System;
using System.IO;

namespace Almebex.Cli.Common
{
    public static class CliLogger
    {
        public static bool IsLoggingEnabled { get; private set; }
        private static bool DoLogToFile { get; set; }
        private static string LogFileName { get; set; }
        private static object Sync { get; }

        static CliLogger()
        {
            IsLoggingEnabled = false;
            Sync = new object();
        }

        /// <summary>
        /// DoLogToFile is assigned before the checks, but a throw for a null or missing directory
        /// leaves IsLoggingEnabled false, so nothing is written afterwards.
        /// </summary>
        public static void Initialise(bool DoLogToFile, string SaveDirectory)
        {
            CliLogger.DoLogToFile = DoLogToFile;

            if (DoLogToFile && SaveDirectory == null)
            {
                throw new ArgumentNullException(nameof(SaveDirectory));
            }
            else if (DoLogToFile && !Directory.Exists(SaveDirectory))
            {
                throw new ArgumentException($"Specified directory ({SaveDirectory}) does not exist.");
            }
            else if (DoLogToFile)
            {
                // The name has minute precision and no zero padding, so month 2, day 3, hour 9,
                // minute 5 gives Log_<year>-2-3-9-5.txt; two runs started in the same minute
                // append to the same file.
                LogFileName = Path.Combine(SaveDirectory, $"Log_{DateTime.Now.Year}-{DateTime.Now.Month}-{DateTime.Now.Day}-{DateTime.Now.Hour}-{DateTime.Now.Minute}.txt");
            }

            IsLoggingEnabled = true;
        }

        public static void Log(object Sender, LoggingEventArgs Args)
        {
            if (!IsLoggingEnabled)
            {
                return;
            }

            lock (Sync)
            {
                // Picks one of four layouts: a header with level, message, sender type and member
                // name, then the error text and/or the stack trace, each on its own line, when
                // present.
                if (Args.HasStackTrace)
                {
                    if (Args.HasError)
                    {
                        WriteLog($"{GetTime()}: {Args.Level} - {Args.Message}   [Sender: {Args.Sender.GetType().FullName}.{Args.CallerMemberName}]" + Environment.NewLine +
                            $"{Args.Error.ToString()}" + Environment.NewLine +
                            $"{Args.StackTrace}");
                    }
                    else
                    {
                        WriteLog($"{GetTime()}: {Args.Level} - {Args.Message}    [Sender: {Args.Sender.GetType().FullName}.{Args.CallerMemberName}]" + Environment.NewLine +
                            $"{Args.StackTrace}");
                    }
                }
                else
                {
                    if (Args.HasError)
                    {
                        WriteLog($"{GetTime()}: {Args.Level} - {Args.Message}    [Sender: {Args.Sender.GetType().FullName}.{Args.CallerMemberName}]" + Environment.NewLine +
                            $"{Args.Error.ToString()}");
                    }
                    else
                    {
                        WriteLog($"{GetTime()}: {Args.Level} - {Args.Message}    [Sender: {Args.Sender.GetType().FullName}.{Args.CallerMemberName}]");
                    }
                }
            }
        }
        public static void Log(string Message)
        {
            if (!IsLoggingEnabled)
            {
                return;
            }

            lock (Sync)
            {
                WriteLog($"{GetTime()}: {Message}");
            }
        }
        public static void Log(string Message, Exception e)
        {
            if (!IsLoggingEnabled)
            {
                return;
            }

            lock (Sync)
            {
                WriteLog($"{GetTime()}: {Message + Environment.NewLine}{e.ToString()}");
            }
        }

        private static string GetTime()
        {
            DateTime now = DateTime.Now;
            // Zero-padded time with milliseconds, e.g. hour 9, minute 5, second 3 and 7 ms gives
            // 09:05:03.007.
            return $"{now.Hour.ToString("00")}:{now.Minute.ToString("00")}:{now.Second.ToString("00")}.{now.Millisecond.ToString("000")}";
        }
        private static string IndentString(string Input)
        {
            return Input.Replace(Environment.NewLine, Environment.NewLine + "    ");
        }
        private static void WriteLog(string Line)
        {
            if (DoLogToFile)
            {
                // The file is opened, appended to and closed for each line; callers already hold
                // Sync, so appends do not overlap.
                File.AppendAllLines(LogFileName, new string[] { IndentString(Line) });
            }
            else
            {
                Console.Error.WriteLine(IndentString(Line));
            }
        }
    }
}
