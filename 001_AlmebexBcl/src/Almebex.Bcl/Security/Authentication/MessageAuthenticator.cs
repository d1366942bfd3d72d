using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using System;

namespace Almebex.Bcl.Security.Authentication
{
    /// <summary>
    /// A generic adapter class for message authinticators.
    /// </summary>
    public abstract class MessageAuthenticator : IMessageAuthenticator
    {
        /// <summary>
        /// The key.
        /// </summary>
        protected byte[] Key { get; }

        /// <summary>
        /// A factory for new IArrays.
        /// </summary>
        protected IArrayFactory ArrayFactory { get; }

        /// <summary>
        /// The size of the resulting signatures.
        /// </summary>
        public int SignatureSize { get; }

        /// <summary>
        /// Whether the instance has been cleared.
        /// </summary>
        public bool IsCleared { get; protected set; }

        /// <summary>
        /// Whether the instance is an verification instance or a signing instance.
        /// </summary>
        public bool IsForSigning { get; }

        /// <summary>
        /// Creates a MessageAuthenticator from a key, size and the signing flag.
        /// </summary>
        /// <param name="Key">The key to load.</param>
        /// <param name="IsParalleliseable">Whether the instance can be used in parallel.</param>
        /// <param name="KeySize">The size of the key.</param>
        /// <param name="SignatureSize">The size of the signature.</param>
        /// <param name="ArrayFactory">The factory for new IArrays.</param>
        /// <exception cref="ArgumentNullException">Thrown if the key was null.</exception>
        /// <exception cref="ArgumentException">Thrown if the key was not of the tight size.</exception>
        protected MessageAuthenticator(byte[] Key, bool IsParalleliseable, int KeySize, int SignatureSize, IArrayFactory ArrayFactory)
        {
            // The caller's array is kept by reference, not copied. Clear later passes this same
            // array to ArrayUtilities.Destroy.
            this.Key = Key ?? throw new ArgumentNullException(nameof(Key));

            // The length must match exactly; shorter or longer keys are rejected rather than
            // padded or truncated.
            if (Key.Length != KeySize)
            {
                throw new ArgumentException("Key size is not valid.", nameof(Key));
            }

            // Stored as given and not checked against what subclasses actually return.
            this.SignatureSize = SignatureSize;
            this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));
            // This sets the base value only; a subclass overriding IsParalleliseable may report
            // something else.
            this.IsParalleliseable = IsParalleliseable;
        }

        /// <summary>
        /// Calculates a signature for the given data.
        /// </summary>
        /// <param name="Data">The data to be signed.</param>
        /// <returns>A signature of the given data.</returns>
        public abstract IArray CalculateSignature(IUnControlledArray Data);

        /// <summary>
        /// Checks whether the Hash equals the calculated hash for the data.
        /// </summary>
        /// <param name="Hash">The hash to use for comparison.</param>
        /// <param name="Data">The data in question.</param>
        /// <returns>True if the hashes are the same.</returns>
        public abstract bool VerifySignature(IUnControlledArray Hash, IUnControlledArray Data);

        /// <summary>
        /// Destroys the instance, making it unresponsive.
        /// </summary>
        public virtual void Clear()
        {
            // Only the first call destroys the key; later calls do nothing. Subclasses must check
            // IsCleared before using Key.
            if (!IsCleared)
            {
                IsCleared = true;
                ArrayUtilities.Destroy(Key);
            }
        }

        /// <summary>
        /// Whether the class can be used in a ProcessorPool.
        /// </summary>
        public virtual bool IsParalleliseable { get; }
    }
}
