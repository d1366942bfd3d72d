using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Utility;
using System.Threading.Tasks.Dataflow;

namespace Almebex.Bcl.HighLevel.Utility
{
    /// <summary>
    /// An invariant for technical settings that are passed to the <see cref="DataflowBlock"/>
    /// instances. This is used for technical settings that should never change
    /// between connection runs.
    /// </summary>
    public class TechnicalSettingCatalog : PropertyChangedBase
    {
        /// <summary>
        /// Create an instance of the default <see cref="TechnicalSettingCatalog"/>. This is
        /// what will be used if no parameters are specified.
        /// </summary>
        public static TechnicalSettingCatalog CreateDefault() => new TechnicalSettingCatalog(20, 5, 0, Constants.RecommendedSendTimeout, Constants.RecommendedReceiveTimeout, Constants.RecommendedEndingTimeout, -1, -1, false);

        /// <summary>
        /// The number of messages per Task that is spawned.
        /// </summary>
        public int BufferSize { get; }

        /// <summary>
        /// The number of messages per thread
        /// </summary>
        public int MaxMessagesPerTask { get; }

        /// <summary>
        /// The number of maximum degree of parallelism.
        /// </summary>
        public int Parallelism { get; }

        /// <summary>
        /// The send timeout in milliseconds.
        /// </summary>
        public int SendTimeout { get; }

        /// <summary>
        /// The receive timeout in milliseconds.
        /// </summary>
        public int ReceiveTimeout { get; }

        /// <summary>
        /// Then ending timeout in milliseconds.
        /// </summary>
        public int EndingTimeout { get; }

        /// <summary>
        /// True if the connection should be declared faulty if any processing issues occur.
        /// </summary>
        public bool DoThrowOnFault { get; }

        /// <summary>
        /// The two speed limits are the only settable members and the only ones that raise
        /// PropertyChanged. All other settings are fixed at construction.
        /// </summary>
        private int sendSpeedLimit;
        /// <summary>
        /// Gets or sets the limit of kilobytes that should be sent every send occurence. -1 for no limit.
        /// </summary>
        public int SendSpeedLimit
        {
            get
            {
                return sendSpeedLimit;
            }
            set
            {
                // Notifies only on an actual change, so assigning the current value raises
                // nothing.
                if (value != sendSpeedLimit)
                {
                    sendSpeedLimit = value;
                    RaisePropertyChanged(nameof(SendSpeedLimit));
                }
            }
        }

        private int receiveSpeedLimit;
        /// <summary>
        /// Gets or sets the limit of kilobytes that should be received every receive occurence. -1 for no limit.
        /// </summary>
        public int ReceiveSpeedLimit
        {
            get
            {
                return receiveSpeedLimit;
            }
            set
            {
                if (value != receiveSpeedLimit)
                {
                    receiveSpeedLimit = value;
                    RaisePropertyChanged(nameof(ReceiveSpeedLimit));
                }
            }
        }

        /// <summary>
        /// Create a new instance of <see cref="TechnicalSettingCatalog"/>.
        /// </summary>
        /// <param name="BufferSize">The number of messages per Task that is spawned.</param>
        /// <param name="MaxMessagesPerTask">The number of messages per thread.</param>
        /// <param name="Parallelism">The number of maximum degree of parallelism.</param>
        /// <param name="SendTimeout">Thehe send timeout in milliseconds.</param>
        /// <param name="ReceiveTimeout">The receive timeout in milliseconds.</param>
        /// <param name="EndingTimeout">The ending timeout in milliseconds.</param>
        /// <param name="SendSpeedLimit">The limit of kilobytes that should be sent every send occurence. -1 for no limit.</param>
        /// <param name="ReceiveSpeedLimit">The limit of kilobytes that should be received every receive occurence. -1 for no limit.</param>
        /// <param name="DoThrowOnFault">True if the connection should be declared faulty if any processing issues occur.</param>
        public TechnicalSettingCatalog(int BufferSize, int MaxMessagesPerTask, int Parallelism, int SendTimeout,
                                      int ReceiveTimeout, int EndingTimeout, int SendSpeedLimit, int ReceiveSpeedLimit, bool DoThrowOnFault)
        {
            // Values are stored as given, with no range checks. CreateDefault passes 20, 5 and 0
            // for buffer size, messages per task and parallelism, and the recommended timeouts of
            // 120000, 120000 and 20000 ms. It also passes -1 for both speed limits and false for
            // DoThrowOnFault.
            this.BufferSize = BufferSize;
            this.MaxMessagesPerTask = MaxMessagesPerTask;
            this.Parallelism = Parallelism;
            this.SendTimeout = SendTimeout;
            this.ReceiveTimeout = ReceiveTimeout;
            this.EndingTimeout = EndingTimeout;
            // This goes through the setter. The field starts at 0, so any nonzero limit, including
            // -1, raises PropertyChanged once during construction.
            this.SendSpeedLimit = SendSpeedLimit;
            this.ReceiveSpeedLimit = ReceiveSpeedLimit;
            this.DoThrowOnFault = DoThrowOnFault;
        }
    }
}
