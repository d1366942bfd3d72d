using Almebex.Bcl.Dataflow;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Almebex.Bcl.Protocol.FeatureFlags
{
    /// <summary>
    /// A flag that denotes a processor to remove obfuscation. It allows
    /// processors to be reused and adapted for the demands of a user, without
    /// impeding backwards compatibility.
    /// Do not inherit if you do not intend to implement the respective features.
    /// These classes cannot be created outside of descending classes.
    /// </summary>
    public class OptionalProcessingFlag : FeatureFlag
    {
        /// <summary>
        /// Returns a copy of a nothing <see cref="OptionalProcessingFlag"/>. This equals
        /// to all feature flags representing nothing.
        /// </summary>
        public static OptionalProcessingFlag NothingFlag
        {
            // Returns a new instance on every read, with an empty category, an undefined position
            // and IsNothing set.
            get
            {
                return new OptionalProcessingFlag(ProcessorPosition.Undefined, string.Empty, "Nothing", "A feature flag that equals to all feature flags representing nothing.", "NOTHING", true);
            }
        }

        /// <summary>
        /// The position of the processor in the processing pipeline.
        /// </summary>
        public ProcessorPosition Position { get; }

        /// <summary>
        /// Returns true if this instance is a "Nothing" flag.
        /// </summary>
        public bool IsNothing { get; }

        #region Constructors

        /// <summary>
        /// Position and IsNothing are stored exactly as given. Nothing here derives them from the
        /// name or binary form, so a derived class must pass true itself for its own nothing flag.
        /// </summary>
        protected OptionalProcessingFlag(ProcessorPosition Position, string Category, string Name, string Description, byte[] Binary, bool IsNothing) : base(Category, Name, Description, Binary)
        {
            this.Position = Position;
            this.IsNothing = IsNothing;
        }

        protected OptionalProcessingFlag(ProcessorPosition Position, string Category, string Name, string Description, string Binary, bool IsNothing) : base(Category, Name, Description, Binary)
        {
            this.Position = Position;
            this.IsNothing = IsNothing;
        }

        #endregion
    }
}
