using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Almebex.Bcl.Utility;

namespace Almebex.Cli.Utility
{
    /// <summary>
    /// RunForKey's thread owns the console. Other threads raise one request at a time and receive
    /// the text through blocking queues.
    /// </summary>
    public static class ConsoleReader
    {
        private static BlockingCollection<string> UserInput { get; }
        private static BlockingCollection<byte[]> PasswordInput { get; }
        private static bool InputRequested { get; set; }
        private static bool PasswordInputRequested { get; set; }
        private static object Sync { get; }


        static ConsoleReader()
        {
            UserInput = new BlockingCollection<string>();
            InputRequested = false;

            PasswordInput = new BlockingCollection<byte[]>();
            PasswordInputRequested = false;

            Sync = new object();
        }


        public static bool RunForKey(ConsoleKey Key, CancellationToken Cancel)
        {
            // Starts with a key different from Key so the loop runs at least once. For example,
            // Key = Enter starts at End.
            ConsoleKey LastPressedKey = (Key == ConsoleKey.Enter) ? ConsoleKey.End : ConsoleKey.Enter;

            while (!InputRequested && !PasswordInputRequested && !IsKeyAvailable() && !Cancel.IsCancellationRequested)
                Thread.Sleep(250);


            while (!Cancel.IsCancellationRequested && Key != LastPressedKey)
            {
                if (InputRequested)
                {
                    // RequestInput sets the flag under the same lock. IsInputAvailable waits while
                    // the line is being read.
                    lock (Sync)
                    {
                        UserInput.Add(Console.ReadLine());
                        // The flag is cleared only after the line is queued, so the requester
                        // never misses it.
                        InputRequested = false;
                    }
                }
                else if (PasswordInputRequested)
                {
                    lock (Sync)
                    {
                        PasswordInput.Add(GetPassword());
                        PasswordInputRequested = false;
                    }
                }
                else if (IsKeyAvailable())
                    LastPressedKey = ReadKey();
                else
                {
                    while (!InputRequested && !PasswordInputRequested && !IsKeyAvailable() && !Cancel.IsCancellationRequested)
                        Thread.Sleep(250);
                }
            }


            // Returns true only if Key was actually pressed before cancellation.
            return !Cancel.IsCancellationRequested && Key == LastPressedKey;
        }


        public static bool IsInputAvailable()
        {
            lock (Sync)
                return Console.In.Peek() != -1;
        }

        public static bool IsKeyAvailable()
        {
            // Console.KeyAvailable throws when input is redirected, so redirected input reports no
            // key.
            if (Console.IsInputRedirected)
                return false;

            return Console.KeyAvailable;
        }


        public static ConsoleKey ReadKey() => Console.ReadKey(true).Key;


        public static void RequestInput()
        {
            lock (Sync)
            {
                // Only one request of either kind may be pending at a time.
                if (InputRequested)
                    throw new InvalidOperationException("Input is already requested.");
                else if (PasswordInputRequested)
                    throw new InvalidOperationException("A password input is already requested.");

                InputRequested = true;
            }
        }

        public static string GetNextLine(CancellationToken Cancel)
        {
            // Take blocks until an item arrives or Cancel fires, in which case it throws
            // OperationCanceledException.
            return UserInput.Take(Cancel);
        }


        public static void RequestPasswordInput()
        {
            lock (Sync)
            {
                if (InputRequested)
                    throw new InvalidOperationException("Input is already requested.");
                else if (PasswordInputRequested)
                    throw new InvalidOperationException("A password input is already requested.");

                PasswordInputRequested = true;
            }
        }

        public static byte[] GetNextPassword(CancellationToken Cancel)
        {
            return PasswordInput.Take(Cancel);
        }


        /// <summary>
        /// Nothing typed is echoed. With redirected input the whole line is taken as is, without
        /// backspace handling.
        /// </summary>
        public static byte[] GetPassword()
        {
            if (Console.IsInputRedirected)
                return EndianSafeBitConverter.GetBytes(Console.In.ReadLine());


            List<char> PasswordChars = new List<char>();

            while (true)
            {
                ConsoleKeyInfo KeyPressed = Console.ReadKey(true);

                if (KeyPressed.Key == ConsoleKey.Enter)
                    break;


                if (KeyPressed.Key == ConsoleKey.Backspace)
                {
                    if (PasswordChars.Count > 0)
                    {
                        // The character is overwritten before removal so the list's buffer does
                        // not keep it.
                        PasswordChars[PasswordChars.Count - 1] = (char)0;
                        PasswordChars.RemoveAt(PasswordChars.Count - 1);
                    }

                    continue;
                }
                else if (KeyPressed.KeyChar == 0)
                    continue;

                PasswordChars.Add(KeyPressed.KeyChar);
            }

            char[] Chars = PasswordChars.ToArray();
            // The array copy is taken first, then the list's entries are zeroed.
            for (int i = 0; i < PasswordChars.Count; i++)
                PasswordChars[i] = (char)0;


            byte[] Text = EndianSafeBitConverter.GetBytes(Chars);
            // The char copy is wiped once encoded. The caller owns the returned bytes.
            ArrayUtilities.Destroy(Chars);

            return Text;
        }
    }
}
