/*
 * Serializes console output: every write takes the same lock, so text from concurrent threads is
 * never interleaved within one call, though separate calls from one thread can still be split.
 */
using System;

namespace Almebex.Cli.Utility
{
    public static class ConsoleWriter
    {
        private static object Sync { get; }


        static ConsoleWriter()
        {
            Sync = new object();
        }


        public static void Write(string Text)
        {
            lock (Sync)
            {
                Console.Write(Text);
            }
        }

        public static void WriteLine()
        {
            lock (Sync)
            {
                Console.WriteLine();
            }
        }

        public static void WriteLine(string Text)
        {
            lock (Sync)
            {
                Console.WriteLine(Text);
            }
        }
    }
}
