using System;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Dataflow;

namespace Almebex.Bcl.Protocol.FeatureFlags
{
    /// <summary>
    /// A flag specifying the protocol version.
    /// </summary>
    public class ProtocolVersionFlag : FeatureFlag
    {
        /// <summary>
        /// Create a feature flag indicating version 0.
        /// </summary>
        public static ProtocolVersionFlag Version0
        {
            // Each version property builds a new flag on every read. All versions share the
            // category text and differ in name, description and binary form; the binary form is
            // just the version digit as a string, "0" here.
            get
            {
                return new ProtocolVersionFlag("Protocol Version", "Version 0", "Version 0 of the Almebex protocol.", "0");
            }
        }

        /// <summary>
        /// Create a feature flag indicating version 1.
        /// </summary>
        public static ProtocolVersionFlag Version1
        {
            get
            {
                return new ProtocolVersionFlag("Protocol Version", "Version 1", "Version 1 of the Almebex protocol.", "1");
            }
        }

        /// <summary>
        /// Create a feature flag indicating version 2.
        /// </summary>
        public static ProtocolVersionFlag Version2
        {
            get
            {
                return new ProtocolVersionFlag("Protocol Version", "Version 2", "Version 2 of the Almebex protocol.", "2");
            }
        }

        /// <summary>
        /// Create a feature flag indicating version 3.
        /// </summary>
        public static ProtocolVersionFlag Version3
        {
            get
            {
                return new ProtocolVersionFlag("Protocol Version", "Version 3", "Version 3 of the Almebex protocol.", "3");
            }
        }

        /// <summary>
        /// Create a feature flag indicating version 4.
        /// </summary>
        public static ProtocolVersionFlag Version4
        {
            get
            {
                return new ProtocolVersionFlag("Protocol Version", "Version 4", "Version 4 of the Almebex protocol.", "4");
            }
        }

        /// <summary>
        /// Create a feature flag indicating version 5.
        /// </summary>
        public static ProtocolVersionFlag Version5
        {
            get
            {
                return new ProtocolVersionFlag("Protocol Version", "Version 5", "Version 5 of the Almebex protocol.", "5");
            }
        }

        #region Constructors

        /// <summary>
        /// Protected constructors mean versions can only be created by the properties here or by a
        /// derived class. A new version is added as another property following the same pattern.
        /// </summary>
        protected ProtocolVersionFlag(string Category, string Name, string Description, byte[] Binary) : base(Category, Name, Description, Binary)
        { }

        protected ProtocolVersionFlag(string Category, string Name, string Description, string Binary) : base(Category, Name, Description, Binary)
        { }

        #endregion

    }
}
