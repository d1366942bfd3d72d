/*
 * Supplies passwords typed on the console to the library's IPasswordProvider callers. It asks
 * twice and returns the bytes only when both entries match. Input comes either straight from
 * ConsoleReader.GetPassword or, in queued mode, from ConsoleReader's queue after a request,
 * honoring cancellation. TryRepeatedly is a separate helper that reruns an action after failures,
 * asking the user whether to retry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Security.KeyDerivation;
using Almebex.Bcl.Utility;
using Almebex.Cli.Common;

namespace Almebex.Cli.Utility
{
    internal class CliPasswordProvider : IPasswordProvider
    {
        /// <summary>
        /// Set once in the constructor; it picks one of the two reading paths in ReadPassword.
        /// </summary>
        private bool IsInputQueued { get; }

        public CliPasswordProvider() : this(false)
        {
        }

        /// <param name="IsInputQueued">Whether the password is read through ConsoleReader's queue, as inside CommonMethods.RunCancellableMethod.</param>
        public CliPasswordProvider(bool IsInputQueued)
        {
            this.IsInputQueued = IsInputQueued;
        }

        /// <summary>
        /// Runs Action until it completes without throwing. A MessageAuthenticationFailedException,
        /// direct or wrapped in an AggregateException as Task.Wait produces, is treated as a likely
        /// wrong password. Any other exception retries only on Y. Declining rethrows with throw,
        /// which keeps the original stack trace.
        /// </summary>
        public static void TryRepeatedly(Action Action)
        {
            bool Repeat = true;
            do
            {
                try
                {
                    Action.Invoke();
                    Repeat = false;
                }
                catch (MessageAuthenticationFailedException Exception)
                {
                    CliLogger.Log("An error occured during password input, probably caused by an incorrect password.", Exception);
                    ConsoleWriter.Write("The password provided was probably incorrect. Try again? [Y / n] ");

                    // An empty answer counts as yes here, while in the general catch below only Y
                    // retries.
                    if (string.Equals(Console.ReadLine(), "N", StringComparison.OrdinalIgnoreCase))
                    {
                        CliLogger.Log("The user aborted the password input.");
                        throw;
                    }

                    CliLogger.Log("The user re-tried the password input.");
                }
                catch (AggregateException Exception) when (Exception.InnerException is MessageAuthenticationFailedException)
                {
                    CliLogger.Log("An error occured during password input, probably caused by an incorrect password.", Exception);
                    ConsoleWriter.Write("The password provided was probably incorrect. Try again? [Y / n] ");

                    if (string.Equals(Console.ReadLine(), "N", StringComparison.OrdinalIgnoreCase))
                    {
                        CliLogger.Log("The user aborted the password input.");
                        throw;
                    }

                    CliLogger.Log("The user re-tried the password input.");
                }
                catch (Exception Exception)
                {
                    CliLogger.Log("An error occured during password input.", Exception);
                    ConsoleWriter.Write("An error occured during password processing. Try again? [y / N] ");

                    if (string.Equals(Console.ReadLine(), "Y", StringComparison.OrdinalIgnoreCase))
                        CliLogger.Log("The user re-tried the password input.");
                    else
                    {
                        CliLogger.Log("The user aborted the password input.");
                        throw;
                    }
                }

            } while (Repeat);
        }


        /// <summary>
        /// Despite the Task return, reading blocks on the calling thread, and the task is already
        /// complete when returned. Cancellation is checked only after both entries are read, so a
        /// matching pair is returned even if cancellation was requested meanwhile. The caller
        /// receives Password, and the repeated copy is destroyed here.
        /// </summary>
        public Task<byte[]> GetPasswordAsync(CancellationToken Cancel)
        {
            bool Matched;
            byte[] Password;
            
            do
            {
                ConsoleWriter.Write("Please enter your password: ");
                Password = ReadPassword(Cancel);
                ConsoleWriter.WriteLine();

                ConsoleWriter.Write("Enter the password again: ");
                byte[] RepeatedPassword = ReadPassword(Cancel);
                ConsoleWriter.WriteLine();

                Matched = ArrayUtilities.Compare(Password, RepeatedPassword);

                if (Matched)
                    ArrayUtilities.Destroy(RepeatedPassword);
                else
                {
                    ArrayUtilities.Destroy(Password);
                    ArrayUtilities.Destroy(RepeatedPassword);

                    ConsoleWriter.WriteLine("The provided passwords did not match. Please try again.");
                }

            } while (!Matched && !Cancel.IsCancellationRequested);

            // Reached only when the loop ended through cancellation, so the token is already
            // canceled, as Task.FromCanceled requires.
            if (!Matched)
                return Task.FromCanceled<byte[]>(Cancel);

            return Task.FromResult(Password);
        }

        /// <summary>
        /// In queued mode a password request is posted, then the next queued password is awaited
        /// with the token; the direct path ignores the token.
        /// </summary>
        private byte[] ReadPassword(CancellationToken Cancel)
        {
            if (!IsInputQueued)
                return ConsoleReader.GetPassword();

            ConsoleReader.RequestPasswordInput();
            return ConsoleReader.GetNextPassword(Cancel);
        }
    }
}
