namespace Almebex.Bcl.Dataflow
{
    /// <summary>
    /// An enumeration of individual processing positions.
    /// </summary>
    public enum ProcessorPosition
    {
        /// <summary>
        /// Undefined value.
        /// </summary>
        Undefined,

        /// <summary>
        /// Represents a position that encloses all outgoing processing steps that are executed before transmitting the
        /// packet.
        /// </summary>
        OutgoingPre,

        /// <summary>
        /// Represents a position that encloses all outgoing processing steps that are executed after transmitting the
        /// packet.
        /// </summary>
        OutgoingPost,

        /// <summary>
        /// Represents a position that encloses all incoming processing steps that are executed before transmitting the
        /// packet.
        /// </summary>
        IncomingPre,

        /// <summary>
        /// Represents a position that encloses all incoming processing steps that are executed after transmitting the
        /// packet.
        /// </summary>
        IncomingPost,
    }
}
