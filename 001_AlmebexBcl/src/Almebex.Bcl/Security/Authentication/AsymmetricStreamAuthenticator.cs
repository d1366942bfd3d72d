using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.Collections.Generic;

namespace Almebex.Bcl.Security.Authentication
{
	/// <summary>
	/// Message authenticator that is used for authentication streams made by asymmetric authentication.
	/// </summary>
	public class AsymmetricStreamAuthenticator
		:
		IMessageAuthenticator
	{
		/// <summary>
		/// The signer to use for authentication, if any.
		/// If null, verifier is expected to be not null.
		/// </summary>
		protected IMessageSigner Signer { get; }
		/// <summary>
		/// The verifier to use for verification, if any.
		/// If null, Signer is expected to be not null.
		/// </summary>
		protected IMessageVerifier Verifier { get; }
		/// <summary>
		/// The previous messages, in case we are using stream signer.
		/// </summary>
		protected List<byte[]> PreviousMessages { get; }
		/// <summary>
		/// The array factory to use.
		/// </summary>
		protected IArrayFactory ArrayFactory { get; }

		/// <summary>
		/// Returns whether this instance is for authentication or not.
		/// </summary>
		public bool IsForAuthentication { get; }
		/// <summary>
		/// Returns the expected length of the signature.
		/// </summary>
		public int SignatureSize => IsForAuthentication ? Signer.SignatureSize : Verifier.SignatureSize;
		/// <summary>
		/// Returns whether the instance has been cleared, and should not be used anymore.
		/// </summary>
		public bool IsCleared { get; private set; }
		/// <summary>
		/// Returns whether this instance can be used in bulk parallelised operations.
		/// </summary>
		public bool IsParalleliseable => false;

		/// <summary>
		/// Initializes an instance of this class.
		/// </summary>
		/// <param name="Signer">The signer to use.</param>
		/// <param name="ArrayFactory">The array factory to use.</param>
		/// <exception cref="ArgumentNullException"><paramref name="Signer"/> or <paramref name="ArrayFactory"/> is null.</exception>
		public AsymmetricStreamAuthenticator(IMessageSigner Signer, IArrayFactory ArrayFactory)
		{
			// The constructor sets exactly one of Signer and Verifier, and IsForAuthentication
			// records which. SignatureSize and the guards in the signature methods rely on this
			// flag to pick the non-null member.
			IsForAuthentication = true;
			this.Signer = Signer ?? throw new ArgumentNullException(nameof(Signer));
			this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));

			// Each signature covers the optional initialization vector, every earlier message and
			// the current one. Both sides must feed the same messages, in the same order, starting
			// from the same vector.
			PreviousMessages = new List<byte[]>();

			IsCleared = false;
		}
		/// <summary>
		/// Initializes an instance of this class.
		/// </summary>
		/// <param name="Signer">The signer to use.</param>
		/// <param name="ArrayFactory">The array factory to use.</param>
		/// <param name="InitializationVector">The initialization vector for the first message.</param>
		/// <exception cref="ArgumentNullException"><paramref name="Signer"/> or <paramref name="ArrayFactory"/> or <paramref name="InitializationVector"/> is null.</exception>
		public AsymmetricStreamAuthenticator(IMessageSigner Signer, IArrayFactory ArrayFactory, byte[] InitializationVector)
			: this(Signer, ArrayFactory)
			=>
			PreviousMessages.Add(InitializationVector ?? throw new ArgumentNullException(nameof(InitializationVector)))
			;

		/// <summary>
		/// Initializes an instance of this class.
		/// </summary>
		/// <param name="Verifier">The verifier to use.</param>
		/// <param name="ArrayFactory">The array factory to use.</param>
		/// <exception cref="ArgumentNullException"><paramref name="Verifier"/> or <paramref name="ArrayFactory"/> is null.</exception>
		public AsymmetricStreamAuthenticator(IMessageVerifier Verifier, IArrayFactory ArrayFactory)
		{
			IsForAuthentication = false;
			this.Verifier = Verifier ?? throw new ArgumentNullException(nameof(Verifier));
			this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));

			PreviousMessages = new List<byte[]>();

			IsCleared = false;
		}
		/// <summary>
		/// Initializes an instance of this class.
		/// </summary>
		/// <param name="Verifier">The verifier to use.</param>
		/// <param name="ArrayFactory">The array factory to use.</param>
		/// <param name="InitializationVector">The initialization vector for the first message.</param>
		/// <exception cref="ArgumentNullException"><paramref name="Verifier"/> or <paramref name="ArrayFactory"/> or <paramref name="InitializationVector"/> is null.</exception>
		public AsymmetricStreamAuthenticator(IMessageVerifier Verifier, IArrayFactory ArrayFactory, byte[] InitializationVector)
			: this(Verifier, ArrayFactory)
			=>
			PreviousMessages.Add(InitializationVector ?? throw new ArgumentNullException(nameof(InitializationVector)))
			;

		/// <summary>
		/// This signs without recording Data, so the history does not advance.
		/// </summary>
		public virtual IArray CalculateCurrentSignature(byte[] Data)
		{
			if (!IsForAuthentication)
				throw new InvalidOperationException("The signer is not set up for authentication.");

			if (Data == null)
				throw new ArgumentNullException(nameof(Data));

			return Signer.CalculateSignature(GetAllMessages(Data).AsIArray());
		}

		/// <summary>
		/// The signature is computed before Data is appended, so Data is counted only once. With
		/// vector IV and messages A then B, the signature for B covers IV, A and B concatenated.
		/// </summary>
		public virtual IArray CalculateSignature(IUnControlledArray Data)
		{
			var Ret = CalculateCurrentSignature(Data.ToArray());
			PreviousMessages.Add(Data.ToArray());
			return Ret;
		}

		public virtual bool VerifyCurrentSignature(IUnControlledArray Signature, byte[] Data)
		{
			if (IsForAuthentication)
				throw new InvalidOperationException("The signer is not set up for verification.");

			if (Data == null)
				throw new ArgumentNullException(nameof(Data));

			return Verifier.VerifySignature(Signature, GetAllMessages(Data).AsIArray());
		}

		/// <summary>
		/// Data is appended even when verification fails, so the history keeps advancing in step
		/// with the signing side.
		/// </summary>
		public virtual bool VerifySignature(IUnControlledArray Signature, IUnControlledArray Data)
		{
			var Ret = VerifyCurrentSignature(Signature, Data.ToArray());
			PreviousMessages.Add(Data.ToArray());
			return Ret;
		}


		/// <summary>
		/// The whole history is concatenated on every call. With an empty vector and n earlier
		/// messages of m bytes each, the next call builds an array of (n+1)·m bytes.
		/// </summary>
		protected virtual byte[] GetAllMessages(byte[] CurrentMessage)
			=>
			ArrayUtilities.Concatenate(ArrayUtilities.Concatenate(PreviousMessages.ToArray()), CurrentMessage)
			;

		/// <summary>
		/// Only one of the two members is set, hence the null-conditional calls. The stored message
		/// history is left in place.
		/// </summary>
		public void Clear()
		{
			Signer?.Clear();
			Verifier?.Clear();

			IsCleared = true;
		}
	}
}
