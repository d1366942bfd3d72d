using Almebex.Bcl.Communication.Transfer;
using Almebex.Cli.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Almebex.Cli.Common
{
    /// <summary>
    /// Utility class to continuously display the progress of a transfer.
    /// </summary>
    public class ProgressPainter
    {
        /// <summary>
        /// Transfer whose progress to display.
        /// </summary>
        protected TransferBase Transfer { get; }

        /// <summary>
        /// Timer used to refresh display.
        /// </summary>
        protected Timer ProgressDisplay { get; set; }

        /// <summary>
        /// Token to cancel with.
        /// </summary>
        protected CancellationToken Cancel { get; }

        /// <summary>
        /// Previous amount of transfered bytes.
        /// </summary>
        protected ulong PreviousSize { get; set; }

        /// <summary>
        /// Stopwatch used to keep track of time.
        /// </summary>
        protected Stopwatch Stopwatch { get; }

        /// <summary>
        /// Queue of previous speeds, used to moderate readings.
        /// </summary>
        protected Queue<double> PreviousSpeeds { get; }

        /// <summary>
        /// Indicates whether this is actively displaying progress.
        /// </summary>
        public bool IsActive { get; protected set; }

        /// <summary>
        /// Creates a new instance for the given transfer and token.
        /// </summary>
        /// <param name="Transfer">Transfer whose progress to display.</param>
        /// <param name="Token">Token to cancel with.</param>
        public ProgressPainter(TransferBase Transfer, CancellationToken Token)
        {
            this.Transfer = Transfer ?? throw new ArgumentNullException(nameof(Transfer));
            Cancel = Token;

            Stopwatch = new Stopwatch();
            PreviousSpeeds = new Queue<double>();
        }

        /// <summary>
        /// Displays the progress of the transfer once.
        /// </summary>
        public void Display()
        {
            // Stopping first fixes Elapsed to the interval being measured. Speed uses decimal
            // megabytes times 8, e.g. 2,500,000 bytes in 0.5 s gives 2.5 / 0.5 * 8 = 40
            // megabits/s.
            Stopwatch.Stop();
            //previous over time => bytes / second => megabytes / second => convert to bits
            PreviousSpeeds.Enqueue((Transfer.CompletedSize - PreviousSize) / 1000.0 / 1000 / Stopwatch.Elapsed.TotalSeconds * 8);
            PreviousSize = Transfer.CompletedSize;
            // Keeps at most three samples, so the shown speed averages the last three intervals.
            if (PreviousSpeeds.Count > 3)
                PreviousSpeeds.Dequeue();
            ClearCurrentConsoleLine();
            // Sizes use whole MiB (1024 * 1024, truncated), unlike the decimal speed figure.
            ConsoleWriter.Write(PreviousSize / 1024 / 1024 + " / " + Transfer.TotalSize / 1024 / 1024 + " MiB, " +
                                ((double)PreviousSize / Transfer.TotalSize * 100).ToString("00.0") + "%, speed: " + PreviousSpeeds.Average().ToString("N1") + " megabits/s");
            Stopwatch.Restart();
        }

        /// <summary>
        /// Begins displaying the progress of the transfer in the given interval.
        /// </summary>
        /// <param name="Interval">Interval in milliseconds.</param>
        public void StartAutomaticDisplaying(int Interval)
        {
            // Repeated starts are ignored while active.
            if (IsActive)
                return;
            IsActive = true;
            Stopwatch.Start();
            // One-shot timer, re-armed only after Display returns, so ticks never overlap even if
            // drawing is slow.
            ProgressDisplay = new Timer((x) =>
            {
                if (IsActive && !Cancel.IsCancellationRequested)
                {
                    Display();
                    ProgressDisplay.Change(Interval, System.Threading.Timeout.Infinite);
                }
                else
                {
                    // After a stop or cancel, the timer disposes itself only at its next due tick.
                    Stopwatch.Stop();
                    ProgressDisplay.Dispose();
                }
            }, null, Interval, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Stops displaying the transfer's progress.
        /// </summary>
        public void StopAutomaticDisplaying()
        {
            IsActive = false;
        }

        /// <summary>
        /// Clears the last line printed to console.
        /// </summary>
        public void ClearCurrentConsoleLine()
        {
            // Redirected output has no cursor to move, so each update goes on a new line.
            if (System.Console.IsOutputRedirected)
            {
                //line break instead
                ConsoleWriter.WriteLine();
                return;
            }
            int currentLineCursor = System.Console.CursorTop;
            System.Console.SetCursorPosition(0, System.Console.CursorTop);
            // Blanks the full window width, then returns to column 0 so the next write starts the
            // line.
            ConsoleWriter.Write(new string(' ', System.Console.WindowWidth));
            System.Console.SetCursorPosition(0, currentLineCursor);
        }
    }
}
