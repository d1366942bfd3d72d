/*
 * Measures a TransferBase's progress and speed and publishes them as change-notified properties.
 * StartMeasurement binds one transfer, starts the Stopwatch and arms a one-shot Timer whose ticks
 * call Update under the Sync lock. Each Update copies CompletedSize and feeds a moving speed
 * average. StopMeasurement disarms the timer, takes a last sample and replaces the speed with the
 * whole-run average; binding a second transfer throws.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using Almebex.Bcl.Communication.Transfer;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.HighLevel.Transfer
{

    public class TransferProgressReporter : PropertyChangedBase, IDisposable
    {

        private ulong totalSize;
        public ulong TotalSize
        {
            get
            {
                return totalSize;
            }
            protected set
            {
                if (totalSize != value)
                {
                    totalSize = value;
                    RaisePropertyChanged("TotalSize");
                }
            }
        }

        private ulong completedSize;
        public ulong CompletedSize
        {
            get
            {
                return completedSize;
            }
            protected set
            {
                if (completedSize != value)
                {
                    completedSize = value;
                    // Percentage, elapsed time and remaining estimate all derive from
                    // CompletedSize, so their change notices are raised with it.
                    RaisePropertyChanged("CompletedSize");
                    RaisePropertyChanged("CompletedPercentage");
                    RaisePropertyChanged("TotalElapsed");
                    RaisePropertyChanged("EstimatedRemaining");
                }
            }
        }

        public double CompletedPercentage
        {
            get
            {
                // Yields a fraction, not a percent: 60000 of 100000 gives 0.6. A TotalSize of zero
                // gives 0 instead of dividing by zero.
                return TotalSize != 0
                    ? ((double)CompletedSize) / TotalSize
                    : 0.0;
            }
        }

        private double currentSpeed;
        public double CurrentSpeed
        {
            get
            {
                return currentSpeed;
            }
            protected set
            {
                if (currentSpeed != value)
                {
                    currentSpeed = value;
                    RaisePropertyChanged("CurrentSpeed");
                }
            }
        }

        public TimeSpan TotalElapsed
        {
            get
            {
                return Stopwatch.Elapsed;
            }
        }

        public TimeSpan EstimatedRemaining
        {
            get
            {
                // Below 10 size units per second the estimate is reported as -1 ms rather than a
                // huge span; 40000 remaining at 20000 per second gives 2 seconds.
                return CurrentSpeed >= 10
                    ? TimeSpan.FromSeconds((TotalSize - CompletedSize) / CurrentSpeed)
                    : TimeSpan.FromMilliseconds(-1);
            }
        }

        public int RefreshInterval { get; }

        public int AveragingCount { get; }

        protected Stopwatch Stopwatch { get; }
        protected Queue<double> PreviousSpeeds { get; }
        protected Timer SpeedMeasurer { get; set; }
        protected ulong PreviousSize { get; set; }
        protected TimeSpan PreviousTime { get; set; }
        protected TransferBase Transfer { get; set; }
        protected object Sync { get; }
        protected CancellationToken Cancel { get; }

        /// <summary>
        /// RefreshInterval is the delay in milliseconds between samples. AveragingCount below 1 is
        /// rejected because Update would then leave the window empty before averaging it.
        /// </summary>
        public TransferProgressReporter(CancellationToken Cancel, int AveragingCount = 10, int RefreshInterval = 500)
        {
            if (AveragingCount < 1)
            {
                throw new ArgumentException("Average count must be positive.", "AveragingCount");
            }
            this.Cancel = Cancel;
            TotalSize = 0;
            CompletedSize = 0;
            CurrentSpeed = 0.0;
            PreviousSize = 0;
            PreviousTime = TimeSpan.FromSeconds(0);
            Stopwatch = new Stopwatch();
            PreviousSpeeds = new Queue<double>();
            Sync = new object();
            this.RefreshInterval = RefreshInterval;
            this.AveragingCount = AveragingCount;
        }

        public virtual void StartMeasurement(TransferBase Transfer)
        {
            lock (Sync)
            {
                Stopwatch.Start();
                if (this.Transfer != null)
                {
                    throw new InvalidOperationException("The transfer has already been started.");
                }

                this.Transfer = Transfer ?? throw new ArgumentNullException("Transfer");
                TotalSize = Transfer.TotalSize;
                CompletedSize = Transfer.CompletedSize;
                // The timer is one-shot (period -1) and re-arms only after Update finishes inside
                // the lock, so ticks never overlap even when Update outlasts RefreshInterval.
                SpeedMeasurer = new Timer(delegate
                {
                    lock (Sync)
                    {
                        if (!Cancel.IsCancellationRequested)
                        {
                            Update();
                            SpeedMeasurer?.Change(RefreshInterval, -1);
                        }
                        else
                        {
                            // Once Cancel is signalled, sampling stops and the values keep their
                            // last sample.
                            SpeedMeasurer?.Change(-1, -1);
                        }
                    }
                }, null, RefreshInterval, -1);
            }
        }

        public virtual void StopMeasurement()
        {
            lock (Sync)
            {
                Stopwatch.Stop();
                SpeedMeasurer?.Change(-1, -1);
                if (Transfer != null)
                {
                    Update();
                    // Whole-run average: CompletedSize over all elapsed seconds.
                    CurrentSpeed = CompletedSize / TotalElapsed.TotalSeconds;
                }
            }
        }

        public virtual void SetTotalSize(ulong TotalSize)
        {
            lock (Sync)
            {
                this.TotalSize = TotalSize;
            }
        }

        public void Dispose()
        {
            lock (Sync)
            {
                // Holding Sync keeps disposal from interleaving with a tick; a later tick sees
                // SpeedMeasurer as null and the null-conditional calls skip it.
                Dispose(true);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stopwatch.Stop();
                SpeedMeasurer?.Dispose();
                SpeedMeasurer = null;
            }
        }

        protected virtual void Update()
        {
            CompletedSize = Transfer.CompletedSize;
            // A sample is the size gained since the previous sample over the seconds between them:
            // from 1000 at 1.0 s to 6000 at 1.5 s gives 10000 per second.
            PreviousSpeeds.Enqueue((CompletedSize - PreviousSize) / (Stopwatch.Elapsed.TotalSeconds - PreviousTime.TotalSeconds));
            PreviousSize = CompletedSize;
            PreviousTime = Stopwatch.Elapsed;
            // Dropping the oldest sample once the window exceeds AveragingCount keeps the average
            // moving.
            if (PreviousSpeeds.Count > AveragingCount)
            {
                PreviousSpeeds.Dequeue();
            }
            CurrentSpeed = PreviousSpeeds.Average();
        }

    }

}
