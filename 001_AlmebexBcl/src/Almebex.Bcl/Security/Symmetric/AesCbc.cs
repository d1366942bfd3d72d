using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Almebex.Bcl.Security.Symmetric {
	/// <summary>
	/// Defines an encryption type of Aes256 in CBC mode, with PKCS7 padding, and a random IV.
	/// </summary>
	/// <remarks>
	/// The security for this mode relies on the security of the key, and:
	/// http://crypto.stackexchange.com/questions/20085/which-attacks-are-possible-against-aes-in-cbc-mode-with-s-unknown-random-iv
	/// </remarks>
	public class AesCbc : IEncryptorDecryptor {
		/// <summary>
		/// The Aes256 key size in bytes.
		/// </summary>
		public static int KeySize => 32;

		/// <summary>
		/// The Aes256 IV or Block size in bytes.
		/// </summary>
		public static int BlockSize => 16;

		/// <summary>
		/// The EncryptionType flag of this type of encryption.
		/// </summary>
		public static EncryptionFlag CorrespondingFlag => EncryptionFlag.Aes256Cbc;

		/// <summary>
		/// Whether all sensitive arrays on this object have been cleared.
		/// </summary>
		public bool IsCleared {
			get; protected set;
		}

		public bool IsParalleliseable => true;

		protected byte[] Key {
			get;
		}

		protected IArrayFactory ArrayFactory {
			get;
		}
		/// <summary>
		/// Creates a new AesCbc cryptor with the given key and array factory. Key must be exactly 32 bytes long.
		/// </summary>
		public AesCbc(byte[] Key, IArrayFactory ArrayFactory) {
			this.Key = Key ?? throw new ArgumentNullException(nameof(Key));
			this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));
			if (Key.Length != KeySize) {
				throw new ArgumentException("Key size is invalid for AesCbc.", nameof(Key));
			}

			IsCleared = false;
		}

		/// <summary>
		/// Encrypts the provided plaintext.
		/// </summary>
		public virtual IArray Encrypt(IUnControlledArray Input) {
			using (Aes Encryptor = Aes.Create()) {
				Encryptor.Padding = PaddingMode.PKCS7;
				Encryptor.Key = Key;
				Encryptor.IV = new byte[BlockSize];
				Encryptor.Mode = CipherMode.CBC;

				using (ICryptoTransform Transform = Encryptor.CreateEncryptor()) {
					// Room for one random prefix block plus up to one full PKCS7 padding block.
					// For example, 20 bytes of input gets a 52-byte buffer; the real output is 16
					// + 32 = 48 bytes.
					IArray OutputArray = ArrayFactory.CreateNew(Input.Count + BlockSize + BlockSize);
					using (MemoryStream OutputStream = new MemoryStream(OutputArray.GetUnderlyingArray(), 0, OutputArray.Count)) {
						using (CryptoStream Stream = new CryptoStream(OutputStream, Transform, CryptoStreamMode.Write)) {
							// CBC with an all-zero IV and a random first plaintext block gives the
							// same result as a random IV. Decrypt discards this first block.
							Stream.Write(new CryptoRandom().GetBytes(BlockSize), 0, BlockSize);
							Stream.Write(Input.GetUnderlyingArray(), 0, Input.Count);

							// Writes the final padded block. It must run before Position is read,
							// or the last block is missing from the length.
							Stream.FlushFinalBlock();

							// Shrinks Count to the bytes actually written. The buffer is never
							// fully used because it is sized for the worst case.
							OutputArray.Resize((int)OutputStream.Position);
						}
					}

					return OutputArray;
				}
			}
		}

		private readonly static byte[] IvSink = new byte[BlockSize];

		/// <summary>
		/// Decrypts the provided ciphertext.
		/// </summary>
		public virtual IArray Decrypt(IUnControlledArray Input) {
			using (Aes Encryptor = Aes.Create()) {
				Encryptor.Padding = PaddingMode.PKCS7;
				Encryptor.Key = Key;
				Encryptor.IV = new byte[BlockSize];
				Encryptor.Mode = CipherMode.CBC;

				using (ICryptoTransform Transform = Encryptor.CreateDecryptor()) {
					// Plaintext is always shorter than the ciphertext, so the input length is
					// enough.
					IArray OutputArray = ArrayFactory.CreateNew(Input.Count);
					using (MemoryStream InputStream = new MemoryStream(Input.GetUnderlyingArray(), 0, Input.Count)) {
						using (CryptoStream Stream = new CryptoStream(InputStream, Transform, CryptoStreamMode.Read)) {
							// Decrypts and drops the random prefix block written by Encrypt. Input
							// shorter than one block ends the stream here and throws.
							Stream.ReadExactly(IvSink, 0, IvSink.Length);
							// Returns however many bytes were decrypted after the padding was
							// stripped, without throwing at end of stream.
							int Read = Stream.ReadAtLeast(OutputArray.GetUnderlyingArray().AsSpan(0, OutputArray.Count), OutputArray.Count, false);
							OutputArray.Resize(Read);
						}
					}

					return OutputArray;
				}
			}
		}

		/// <summary>
		/// Wipes the key used by this cryptor, so that memory cannot be recovered.
		/// </summary>
		public virtual void Clear() {
			IsCleared = true;
			ArrayUtilities.Destroy(Key);
		}
	}
}
