using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Utility;
using System;
using System.Collections.Generic;

namespace Almebex.Bcl.Security.Utility {
	/// <summary>
	/// A capsule for the Modulus/Exponent pair required by the RSA implementation.
	/// The optional additional parameters are passed through and are useful to increase performance of the implementation.
	/// </summary>
	public class RsaKey : IRsaKey {
		/// <summary>
		/// Reads a StorageObject's <see cref="StorageObject.Entries"/> collection to find out the parameters of the key, and hooks into the <see cref="IStorageContainer"/> to find key decryption information if the key is present as an encoded private entry.
		/// </summary>
		/// <exception cref="ArgumentException">Something went wrong when reading the XML.</exception>
		public static RsaKey Load(StorageObject Object, bool TryLoadPrivate, IStorageContainer Container = null) {
			if (Object == null) {
				throw new ArgumentNullException(nameof(Object));
			}

			try {
				// Private parts load only when asked for, when a "P" entry exists, and when P is
				// plaintext or a container can decrypt it. Only P is checked here. An encrypted Q
				// or later entry with no container fails inside the try.
				bool HasPrivateInformation = TryLoadPrivate && Object.Entries.ContainsKey("P") &&
					(!Object.Entries["P"].IsCurrentlyEncrypted || Container != null);

				byte[] Modulus = Object.Entries["Modulus"].GetValue();
				byte[] Exponent = Object.Entries["Exponent"].GetValue();

				if (HasPrivateInformation) {
					byte[] P = Object.Entries["P"].IsCurrentlyEncrypted ? Container.DecryptValue(Object.Entries["P"]) : Object.Entries["P"].GetValue();
					byte[] Q = Object.Entries["Q"].IsCurrentlyEncrypted ? Container.DecryptValue(Object.Entries["Q"]) : Object.Entries["Q"].GetValue();
					byte[] DP = Object.Entries["DP"].IsCurrentlyEncrypted ? Container.DecryptValue(Object.Entries["DP"]) : Object.Entries["DP"].GetValue();
					byte[] DQ = Object.Entries["DQ"].IsCurrentlyEncrypted ? Container.DecryptValue(Object.Entries["DQ"]) : Object.Entries["DQ"].GetValue();
					byte[] InverseQ = Object.Entries["InverseQ"].IsCurrentlyEncrypted ? Container.DecryptValue(Object.Entries["InverseQ"]) : Object.Entries["InverseQ"].GetValue();
					byte[] D = Object.Entries["D"].IsCurrentlyEncrypted ? Container.DecryptValue(Object.Entries["D"]) : Object.Entries["D"].GetValue();

					return new RsaKey(Modulus, Exponent, P, Q, DP, DQ, InverseQ, D);
				} else {
					return new RsaKey(Modulus, Exponent);
				}
			} catch (Exception Ex) {
				// Every failure, including a missing entry or a failed decryption, reaches the
				// caller as ArgumentException.
				throw new ArgumentException("The provided XML could not be parsed.", Ex);
			}
		}

		/// <summary>
		/// The Modulus part of the key.
		/// </summary>
		public byte[] Modulus {
			get;
		}
		/// <summary>
		/// The Exponent part of the key.
		/// </summary>
		public byte[] Exponent {
			get;
		}

		/// <summary>
		/// Whether there is private key information.
		/// </summary>
		public bool HasPrivateInformation {
			get;
		}
		/// <summary>
		/// The P part of the key, if any.
		/// </summary>
		public byte[] P {
			get;
		}
		/// <summary>
		/// The Q part of the key, if any.
		/// </summary>
		public byte[] Q {
			get;
		}
		/// <summary>
		/// The DP part of the key, if any.
		/// </summary>
		public byte[] DP {
			get;
		}
		/// <summary>
		/// The DQ part of the key, if any.
		/// </summary>
		public byte[] DQ {
			get;
		}
		/// <summary>
		/// The Inverse Q part of the key, if any.
		/// </summary>
		public byte[] InverseQ {
			get;
		}
		/// <summary>
		/// The D part of the key, if any.
		/// </summary>
		public byte[] D {
			get;
		}

		/// <summary>
		/// The length of the key in bits.
		/// </summary>
		public int Strength {
			get;
		}

		/// <summary>
		/// Whether all sensitive arrays on this object have been cleared.
		/// </summary>
		public bool IsCleared {
			get;
			protected set;
		}

		
		/// <summary>
		/// Creates a new RSA key object using the given Data byte array, starting at index zero.
		/// </summary>
		public RsaKey(byte[] Data) : this(Data, 0) {
		}

		/// <summary>
		/// Creates a new RSA key object using the given Data byte array, starting at the given Data Offset
		/// </summary>
		/// <exception cref="ArgumentNullException">If Data is null</exception>
		/// <exception cref="ArgumentOutOfRangeException">If you provide a bad index</exception>
		/// <exception cref="ArgumentException">If Data is improperly formatted, or doesn't contains at least two (2) objects</exception>
		public RsaKey(byte[] Data, int StartingIndex) : this(Data, ref StartingIndex) {

		}

		/// <summary>
		/// Layout is a uint modulus length, the modulus bytes, a uint exponent length, then the
		/// exponent bytes, as written by ExportPublicBytes. StartingIndex is left just past the
		/// exponent so the caller can keep parsing.
		/// </summary>
		public RsaKey(byte[] Data, ref int StartingIndex) {
			if (Data == null) {
				throw new ArgumentNullException(nameof(Data));
			}

			try {
				uint ModulusLength = EndianSafeBitConverter.GetUInt(Data, ref StartingIndex);
				// A length above int.MaxValue throws OverflowException, which is rethrown below as
				// ArgumentException.
				Modulus = ArrayUtilities.Copy(Data, StartingIndex, checked((int)ModulusLength));
#pragma warning disable RECS0013 // Convert 'StartingIndex += checked((int)ModulusLength)' to binary operator
				StartingIndex = checked(StartingIndex + (int)ModulusLength);
#pragma warning restore RECS0013 // Convert 'StartingIndex += checked((int)ModulusLength)' to binary operator

				// Bits are bytes times 8, for example 256 bytes gives 2048. Lengths above
				// int.MaxValue / 8 overflow here.
				Strength = checked((int)ModulusLength * 8);

				uint ExponentLength = EndianSafeBitConverter.GetUInt(Data, ref StartingIndex);
				Exponent = ArrayUtilities.Copy(Data, StartingIndex, checked((int)ExponentLength));
#pragma warning disable RECS0013 // Convert 'StartingIndex += checked((int)ExponentLength)' to binary operator
				StartingIndex = checked(StartingIndex + (int)ExponentLength);
#pragma warning restore RECS0013 // Convert 'StartingIndex += checked((int)ExponentLength)' to binary operator

				// The byte form carries only public parameters, so a key parsed from it never has
				// private information.
				HasPrivateInformation = false;
				P = null;
				Q = null;
				DP = null;
				DQ = null;
				InverseQ = null;
				D = null;
			} catch (OverflowException Ex) {
				throw new ArgumentException("The data could not be parsed, because some parameters were longer than what the implementation permits (int.MaxValue).", Ex);
			}
		}

		/// <summary>
		/// Creates a new RSA key object using the provided Modulus and Exponent.
		/// </summary>
		/// <exception cref="ArgumentNullException">If either parameter is null.</exception>
		public RsaKey(byte[] Modulus, byte[] Exponent) {
			this.Modulus = Modulus ?? throw new ArgumentNullException(nameof(Modulus));
			// Counts every byte of the modulus, including any leading zero byte, so a 256-byte
			// modulus always reports 2048.
			this.Strength = Modulus.Length * 8;
			this.Exponent = Exponent ?? throw new ArgumentNullException(nameof(Exponent));
			this.HasPrivateInformation = false;
			this.P = null;
			this.Q = null;
			this.DP = null;
			this.DQ = null;
			this.InverseQ = null;
			this.D = null;
			this.IsCleared = false;
		}

		/// <summary>
		/// Creates a new RSA key object holding both the public and the private parameters.
		/// </summary>
		/// <exception cref="ArgumentNullException">If any parameter is null.</exception>
		public RsaKey(byte[] Modulus, byte[] Exponent, byte[] P, byte[] Q, byte[] DP, byte[] DQ, byte[] InverseQ, byte[] D) {
			this.Modulus = Modulus ?? throw new ArgumentNullException(nameof(Modulus));
			Strength = Modulus.Length * 8;
			this.Exponent = Exponent ?? throw new ArgumentNullException(nameof(Exponent));
			HasPrivateInformation = true;
			// Arrays are stored by reference, so Clear destroys the caller's arrays too.
			this.P = P ?? throw new ArgumentNullException(nameof(P));
			this.Q = Q ?? throw new ArgumentNullException(nameof(Q));
			this.DP = DP ?? throw new ArgumentNullException(nameof(DP));
			this.DQ = DQ ?? throw new ArgumentNullException(nameof(DQ));
			this.InverseQ = InverseQ ?? throw new ArgumentNullException(nameof(InverseQ));
			this.D = D ?? throw new ArgumentNullException(nameof(D));
			IsCleared = false;
		}
		
		public virtual byte[] ExportPublicBytes() {
			// Lengths go in as uint to match the GetUInt reads in RsaKey(byte[], ref int), keeping
			// the two round-trippable.
			byte[] ModulusLength = EndianSafeBitConverter.GetBytes(checked((uint)Modulus.Length));
			byte[] ExponentLength = EndianSafeBitConverter.GetBytes(checked((uint)Exponent.Length));

			return ArrayUtilities.Concatenate(ModulusLength, Modulus, ExponentLength, Exponent);
		}



		/// <summary>
		/// Places the parameters held by this key into a storage entry so that later it may be encoded with an encryptor for storage.
		/// </summary>
		/// <exception cref="InvalidOperationException"></exception>
		public StorageObject Export() {
			// After Clear the private arrays have been destroyed, so exporting would write wiped
			// values.
			if(IsCleared) {
				throw new InvalidOperationException("The RsaKey was cleared.");
			}

			// Entry names must match the keys that Load reads.
			List<StorageEntry> Entries = new List<StorageEntry> {
				new StorageEntry("Modulus", false, false, Modulus),
				new StorageEntry("Exponent", false, false, Exponent)
			};
			if (HasPrivateInformation) {
				Entries.Add(new StorageEntry("P", true, false, P));
				Entries.Add(new StorageEntry("Q", true, false, Q));
				Entries.Add(new StorageEntry("DP", true, false, DP));
				Entries.Add(new StorageEntry("DQ", true, false, DQ));
				Entries.Add(new StorageEntry("InverseQ", true, false, InverseQ));
				Entries.Add(new StorageEntry("D", true, false, D));
			}

			return new StorageObject("RsaKey", Entries);
		}

		/// <summary>
		/// Clears up the key
		/// </summary>
		/// <remarks>
		/// .NET does not automatically clear up memory after its use, so your application or DLL has to do that for you.
		/// </remarks>
		public virtual void Clear() {
			IsCleared = true;
			// Modulus and Exponent are public and are left intact. A public-only key has nothing
			// wiped here.
			if (HasPrivateInformation) {
				ArrayUtilities.Destroy(P);
				ArrayUtilities.Destroy(Q);
				ArrayUtilities.Destroy(DP);
				ArrayUtilities.Destroy(DQ);
				ArrayUtilities.Destroy(InverseQ);
				ArrayUtilities.Destroy(D);
			}
#pragma warning disable S108
		}
#pragma warning restore S108
	}
}
