using Almebex.Cli.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Almebex.Cli.Common
{
    /// <summary>
    /// Collection of common methods.
    /// </summary>
    public static partial class CommonMethods
    {
        /// <summary>
        /// Returns the entered password once arrived.
        /// </summary>
        /// <param name="Cancel">Token to cancel with.</param>
        /// <param name="RequestMessage">Message to display when requesting input.</param>
        /// <param name="CompletitionMessage">Message to display when input was acquired.</param>
        /// <returns>The entered password.</returns>
        public static byte[] GetPassword(CancellationToken Cancel, string RequestMessage, string CompletitionMessage)
        {
            ConsoleWriter.Write(RequestMessage);
            ConsoleReader.RequestPasswordInput();
            var password = ConsoleReader.GetNextPassword(Cancel);
            // Only the completion message is optional; null skips the second write.
            if (CompletitionMessage != null)
                ConsoleWriter.WriteLine(CompletitionMessage);
            CliLogger.Log("User password acquired.");
            return password;
        }

        /// <summary>
        /// Continuously asks for passwords, applies them through the given factory and returns the result.
        /// </summary>
        /// <typeparam name="T">The return type.</typeparam>
        /// <param name="Cancel">Token to cancel with.</param>
        /// <param name="RequestMessage">Message to display when requesting input.</param>
        /// <param name="FailureMessage">Message to display in case retrieving the result failed.</param>
        /// <param name="ResultFactory">Factory that maps from a password to the result.</param>
        /// <param name="ExceptionType">The exception type that is used to determine failure.</param>
        /// <returns>A result created by the input factory.</returns>
        public static T TryGetPassword<T>(CancellationToken Cancel,
                                          string RequestMessage,
                                          string FailureMessage,
                                          Func<byte[], T> ResultFactory,
                                          Type ExceptionType)
        {
            // Retries until the factory succeeds or the user answers "N". Exceptions not matching
            // ExceptionType, and anything thrown while reading input, leave the loop unhandled.
            while (true)
                try
                {
                    ConsoleWriter.Write(RequestMessage);
                    ConsoleReader.RequestPasswordInput();
                    var password = ConsoleReader.GetNextPassword(Cancel);
                    CliLogger.Log("User password acquired, running result factory...");
                    var result = ResultFactory.Invoke(password);
                    ConsoleWriter.WriteLine("Success!");
                    CliLogger.Log("Password input successful, result created.");
                    return result;
                }
                catch (Exception e) when (ExceptionType.IsAssignableFrom(e.GetType()))
                {
                    // The filter uses IsAssignableFrom, so subclasses of ExceptionType also count
                    // as a failed attempt.
                    CliLogger.Log("An exception occured during the running of the password based result factory.", e);
                    ConsoleWriter.WriteLine("Failure.");
                    ConsoleWriter.Write(FailureMessage + " Try again? [Y / n] ");
                    ConsoleReader.RequestInput();
                    // Only "n" or "N" aborts. Empty input or any other text retries, so Y is the
                    // default in "[Y / n]".
                    if (ConsoleReader.GetNextLine(Cancel).ToUpper() == "N")
                    {
                        CliLogger.Log("The user aborted the password input.");
                        // The failure that preceded the abort is kept as the inner exception.
                        throw new PasswordInputCancelledException(e);
                    }
                }
        }

        /// <summary>
        /// Runs a given method that accepts a cancellation token until completion. The user can cancel the process via ESC.
        /// </summary>
        /// <typeparam name="T">Result type.</typeparam>
        /// <param name="Message">Message to display.</param>
        /// <param name="Method">Method to run.</param>
        /// <param name="ResultHandler">Handler for the result.</param>
        /// <param name="OnCancel">Action to take when the process is cancelled.</param>
        public static void RunCancellableMethod<T>(string Message,
                                                   Func<CancellationTokenSource, T> Method,
                                                   Action<T> ResultHandler,
                                                   Action OnCancel)
        {
            var cancelled = false;
            using (var cnc = new CancellationTokenSource())
            {
                ConsoleWriter.WriteLine(Message + " Press ESC to cancel.");

                // Method gets the source itself, not just its token, so it can cancel it. The same
                // token also bounds the ESC wait below.
                var task = Task.Factory.StartNew(() => Method.Invoke(cnc));
                // OnCancel runs before the task is awaited, so it can make Method finish early.
                if (ConsoleReader.RunForKey(ConsoleKey.Escape, cnc.Token))
                {
                    ConsoleWriter.WriteLine("Aborting...");
                    OnCancel.Invoke();
                    cancelled = true;
                }

                try
                {
                    // Result blocks until Method finishes and wraps its failure in an
                    // AggregateException. After ESC, any exception from the task or the handler is
                    // swallowed. Without ESC it propagates.
                    ResultHandler.Invoke(task.Result);
                }
                catch when (cancelled)
                {
                }
            }
        }

        /// <summary>
        /// Safely runs the given method, flattening exceptions as necessary.
        /// </summary>
        /// <param name="Method">Method to run.</param>
        /// <param name="InformationalHandler">Handler for informational exceptions.</param>
        /// <param name="ExceptionHandler">Handler for all other exceptions.</param>
        public static void DisplayFlattenedExceptions(Action Method,
                                                      Action<IEnumerable<InformationalException>> InformationalHandler,
                                                      Action<IEnumerable<Exception>> ExceptionHandler)
        {
            try
            {
                // Catch order matters: a single InformationalException comes first, and the
                // general Exception case comes last.
                Method.Invoke();
            }
            catch (InformationalException e)
            {
                InformationalHandler.Invoke(new[] { e });
            }
            catch (AggregateException flat) when (flat.Flatten().InnerExceptions.All(x => x is InformationalException))
            {
                // Flatten unwraps nested aggregates. All is true on an empty aggregate, so that
                // case reaches InformationalHandler with an empty sequence. A mixed aggregate goes
                // entirely to ExceptionHandler, informational ones included.
                InformationalHandler.Invoke(flat.Flatten().InnerExceptions.Select(x => x as InformationalException));
            }
            catch (AggregateException flat)
            {
                ExceptionHandler.Invoke(flat.Flatten().InnerExceptions);
            }
            catch (Exception e)
            {
                ExceptionHandler.Invoke(new[] { e });
            }
        }

        /// <summary>
        /// Displays the given exception(s) via the console.
        /// </summary>
        /// <param name="Exceptions">Exceptions to display.</param>
        public static void ConsoleExceptionDisplay(IEnumerable<InformationalException> Exceptions)
        {
            foreach (var ex in Exceptions)
            {
                // The inner exception is only logged. The console shows just the message.
                if (ex.InnerException == null)
                {
                    CliLogger.Log(ex.Message);
                }
                else
                {
                    CliLogger.Log(ex.Message, ex.InnerException);
                }

                ConsoleWriter.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Displays the given exception(s) via the console.
        /// </summary>
        /// <param name="Exceptions">Exceptions to display.</param>
        public static void ConsoleExceptionDisplay(IEnumerable<Exception> Exceptions)
        {
            // Count and Single each enumerate the sequence, so a lazy sequence is evaluated
            // several times. An empty sequence falls through and prints only the "Multiple errors"
            // header.
            if (Exceptions.Count() == 1)
            {
                CliLogger.Log(Exceptions.Single().Message, Exceptions.Single());
                ConsoleWriter.Write("An error occured: ");
                // ToString includes the type and stack trace, unlike the informational display.
                ConsoleWriter.WriteLine(Exceptions.Single().ToString());
                return;
            }
            var ret = "Multiple errors occured: ";
            foreach (var ex in Exceptions)
            {
                CliLogger.Log(ex.Message, ex);
                ret += Environment.NewLine + ex.ToString();
            }
            ConsoleWriter.WriteLine(ret);
        }

        /// <summary>
        /// Builds a readable list from the given collection of items via their ToString()-overloads.
        /// </summary>
        /// <typeparam name="T">Type of items.</typeparam>
        /// <param name="Items">Items to display.</param>
        public static string AssembleListFromCollection<T>(IEnumerable<T> Items)
        {
            // A null item throws here, when ToString is called on it.
            return AssembleListFromCollection(Items, Item => Item.ToString());
        }

        /// <summary>
        /// Builds a readable list from the given collection of items via the given selector.
        /// </summary>
        /// <typeparam name="T">Type of items.</typeparam>
        /// <param name="Items">Items to display.</param>
        /// <param name="Selector">Maps an item to its displayed text.</param>
        public static string AssembleListFromCollection<T>(IEnumerable<T> Items, Func<T, string> Selector)
        {
            // For example, 1, 2, 3 gives "1, 2, 3". An empty collection gives an empty string.
            return string.Join(", ", Items.Select(Selector));
        }
    }
}
