/*
 * Keeps a password-protected set of named storage objects, encrypting marked entry values and
 * guarding the whole set with a message authentication code stored as Base64 in Mac.
 * InitializeAsync must run first: it derives the key from the provided password, then either
 * computes a first MAC (new container, Mac null) or checks the stored one against the current
 * binary footprint. Add, Remove and DecryptValue use that key through the authenticator and
 * encryptor supplied by subclasses, and every change re-signs the footprint. Clear destroys the
 * key, after which key-using calls fail until InitializeAsync runs again. Sync serializes key
 * derivation, MAC updates and footprint building.
 */
namespace Almebex.Bcl.Security.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Almebex.Bcl.Protocol.FeatureFlags;
    using Almebex.Bcl.Security.Authentication;
    using Almebex.Bcl.Security.KeyDerivation;
    using Almebex.Bcl.Security.Symmetric;
    using Almebex.Bcl.Security.Utility;
    using Almebex.Bcl.Utility;
    using Almebex.Bcl.Utility.Arrays;

    public abstract class StorageContainer : IStorageContainer, IClearable
    {
        /// <summary>
        /// Derived key shared by every encryptor and authenticator this class creates; destroyed by
        /// Clear or by a failed verification.
        /// </summary>
        private byte[] key;

        /// <summary>
        /// Starts a new, unsigned container: Mac stays null, so InitializeAsync will compute the
        /// first MAC instead of verifying one.
        /// </summary>
        protected StorageContainer(EncryptionFlag EncryptionType, AuthenticationFlag AuthenticationType, PasswordDerivationFlag DerivationType, StorageObject DerivationParameters)
        {
            this.EncryptionType = EncryptionType ?? throw new ArgumentNullException(nameof(EncryptionType));
            this.AuthenticationType = AuthenticationType ?? throw new ArgumentNullException(nameof(AuthenticationType));
            this.DerivationType = DerivationType ?? throw new ArgumentNullException(nameof(DerivationType));
            this.DerivationParameters = DerivationParameters ?? throw new ArgumentNullException(nameof(DerivationParameters));
            this.WriteableEntries = new List<StorageObject>();
            this.IsInitialized = false;
            this.IsCleared = false;
            this.Sync = new object();
            this.Mac = null;
        }

        /// <exception cref="ArgumentNullException">
        /// The entries were null <br />
        /// -or- <br />
        /// The MAC was null
        /// </exception>
        protected StorageContainer(IEnumerable<StorageObject> ContainedObjects, string Mac, EncryptionFlag EncryptionType, AuthenticationFlag AuthenticationType, PasswordDerivationFlag DerivationType, StorageObject DerivationParameters)
        {
            this.EncryptionType = EncryptionType ?? throw new ArgumentNullException(nameof(EncryptionType));
            this.AuthenticationType = AuthenticationType ?? throw new ArgumentNullException(nameof(AuthenticationType));
            this.DerivationType = DerivationType ?? throw new ArgumentNullException(nameof(DerivationType));
            this.DerivationParameters = DerivationParameters ?? throw new ArgumentNullException(nameof(DerivationParameters));
            this.Mac = Mac ?? throw new ArgumentNullException(nameof(Mac));
            // Entries are kept sorted by name, the same order Add restores, so the footprint and
            // its MAC do not depend on insertion order.
            this.WriteableEntries = ContainedObjects?.OrderBy(x => x.Name).ToList() ?? throw new ArgumentNullException(nameof(WriteableEntries));
            this.IsInitialized = false;
            this.IsCleared = false;
            this.Sync = new object();
        }

        public abstract IReadOnlyList<EncryptionFlag> SupportedEncryptionAlgorithms { get; }

        public abstract IReadOnlyList<AuthenticationFlag> SupportedAuthenticationAlgorithms { get; }

        public abstract IReadOnlyList<PasswordDerivationFlag> SupportedPasswordDerivationAlgorithms { get; }

        protected StorageObject DerivationParameters { get; }

        protected EncryptionFlag EncryptionType { get; }

        protected AuthenticationFlag AuthenticationType { get; }

        protected PasswordDerivationFlag DerivationType { get; }

        /// <summary>
        /// A <see cref="object"/> to synchronize concurrent access.
        /// </summary>
        protected object Sync { get; }

        protected bool IsInitialized { get; private set; }

        protected List<StorageObject> WriteableEntries { get; }

        public bool IsCleared { get; private set; }

        /// <summary>
        /// A read-only view over the live list, so entries added or removed later show through an
        /// instance already handed out.
        /// </summary>
        public IReadOnlyList<StorageObject> Entries =>
            this.WriteableEntries == null
                ? new ReadOnlyCollection<StorageObject>(new List<StorageObject>(0))
                : new ReadOnlyCollection<StorageObject>(this.WriteableEntries);

        public string Mac { get; protected set; }

        public async Task InitializeAsync(IPasswordProvider PasswordProvider, CancellationToken Cancel)
        {
            // If we are initialized and not cleared, we are already good
            if (this.IsInitialized && !this.IsCleared)
            {
                return;
            }

            // A null Mac means nothing has been signed yet, so there is nothing to verify and the
            // MAC is simply computed from the current footprint.
            if (this.Mac == null)
            {
                byte[] pw = await PasswordProvider.GetPasswordAsync(Cancel).ConfigureAwait(false);
                IMessageAuthenticator ma = null;
                try
                {
                    lock (this.Sync)
                    {
                        this.key = this.DerivePassword(pw);
                        ma = this.GetAuthenticator(this.key);

                        this.UpdateMac(ma);
                    }
                }
                finally
                {
                    // The raw password is destroyed as soon as the key is derived, whether or not
                    // signing succeeded.
                    ArrayUtilities.Destroy(pw);
                    ma?.Clear();
                }

                this.IsCleared = false;
                this.IsInitialized = true;
                return;
            }

            // Existing container: the key from this password must reproduce the stored MAC,
            // otherwise the password or the data is wrong.
            byte[] pass = await PasswordProvider.GetPasswordAsync(Cancel).ConfigureAwait(false);
            try
            {
                lock (this.Sync)
                {
                    this.key = this.DerivePassword(pass);
                    IMessageAuthenticator ma = this.GetAuthenticator(this.key);

                    using (IArray signedData = this.GetBinaryFootprint().AsIArray())
                    using (IArray currentMac = EndianSafeBitConverter.DecodeBase64(this.Mac).AsIArray())
                    {
                        try
                        {
                            if (!ma.VerifySignature(currentMac, signedData))
                            {
                                // Thrown from inside the try, so the catch below destroys the key
                                // that was just derived before the exception reaches the caller.
                                throw new MessageAuthenticationFailedException("The container failed to validate.");
                            }
                        }
                        finally
                        {
                            ma.Clear();
                            signedData.GetUnderlyingArray().Destroy();
                        }
                    }
                }
            }
            catch
            {
                // Covers any failure after derivation, so a key that failed to verify is not left
                // behind.
                ArrayUtilities.Destroy(this.key);

                throw;
            }
            finally
            {
                ArrayUtilities.Destroy(pass);
            }

            // Reached only when verification passed; both flags make GetKey and the initialized
            // checks accept calls again.
            this.IsCleared = false;
            this.IsInitialized = true;
        }

        public byte[] DecryptValue(StorageEntry Entry)
        {
            if (!this.IsInitialized)
            {
                throw new InvalidOperationException("The class has not been initialized.");
            }

            if (Entry == null)
            {
                throw new ArgumentNullException(nameof(Entry));
            }

            // Unencrypted entries are returned as a copy of their stored bytes; encrypted ones
            // need the key, so GetKey throws here if the container was cleared.
            if (Entry.IsCurrentlyEncrypted)
            {
                byte[] key = this.GetKey();
                IEncryptorDecryptor encryptor = this.GetEncryptor(key);

                // Starts as an empty array so the finally block has something to destroy even if
                // GetValue throws.
                var encArr = new byte[0];
                try
                {
                    encArr = Entry.GetValue();
                    return encryptor.Decrypt(encArr.AsIArray()).ToArray();
                }
                finally
                {
                    encryptor.Clear();
                    // The ciphertext copy is wiped; only the decrypted result is returned to the
                    // caller.
                    ArrayUtilities.Destroy(encArr);
                }
            }
            else
            {
                return Entry.GetValue();
            }
        }

        public StorageObject Add(StorageObject Object)
        {
            if (!this.IsInitialized)
            {
                throw new InvalidOperationException("The class has not been initialized.");
            }

            if (Object == null)
            {
                throw new ArgumentNullException(nameof(Object));
            }

            // Wipes the plaintext values of the passed object's own entries that were marked for
            // encryption, so the caller's instance no longer holds them after the encrypted copy
            // is stored.
            void ClearRecursively(StorageObject obj)
            {
                foreach (StorageEntry e in obj.Entries.Values)
                {
                    if (e.ShouldValueBeEncrypted)
                    {
                        e.Clear();
                    }
                }
            }

            lock (this.Sync)
            {
                byte[] key = this.GetKey();
                IEncryptorDecryptor encryptor = this.GetEncryptor(key);
                IMessageAuthenticator ma = this.GetAuthenticator(key);

                try
                {
                    // A new encrypted object is stored, not the argument; the caller gets it back
                    // as the return value.
                    var obj = EncryptObject(Object, encryptor);
                    this.WriteableEntries.Add(obj);
                    // Re-sorting by name keeps the order the footprint depends on; for example,
                    // adding "b" to ["a", "c"] gives ["a", "b", "c"].
                    this.WriteableEntries.Sort((first, second) => first.Name.CompareTo(second.Name));

                    // The MAC is recomputed while still inside the lock, so it always covers the
                    // list as just changed.
                    this.UpdateMac(ma);

                    return obj;
                }
                finally
                {
                    encryptor.Clear();
                    ma.Clear();
                    // Runs even when encryption fails, so the caller's plaintext is wiped in every
                    // case.
                    ClearRecursively(Object);
                }
            }
        }

        public bool Remove(StorageObject Object)
        {
            if (!this.IsInitialized)
            {
                throw new InvalidOperationException("The class has not been initialized.");
            }

            if (Object == null)
            {
                throw new ArgumentNullException(nameof(Object));
            }

            byte[] key = this.GetKey();
            IMessageAuthenticator ma = this.GetAuthenticator(key);

            try
            {
                lock (this.Sync)
                {
                    // List.Remove uses the object's equality; when nothing matches, the MAC is
                    // left unchanged and false is returned.
                    if (this.WriteableEntries.Remove(Object))
                    {
                        this.UpdateMac(ma);

                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            finally
            {
                ma.Clear();
            }
        }

        protected abstract IMessageAuthenticator GetAuthenticator(byte[] Key);

        protected abstract IEncryptorDecryptor GetEncryptor(byte[] Key);

        /// <exception cref="InvalidOperationException">
        /// The class has been cleared. Call
        /// <see cref="IStorageContainer.InitializeAsync(IPasswordProvider, CancellationToken)"/> to
        /// reinitialize the class again.
        /// </exception>
        protected byte[] GetKey()
        {
            // Reading the key after Clear would return a destroyed buffer, so this check makes
            // callers reinitialize first.
            if (this.IsCleared)
            {
                throw new InvalidOperationException("The class has been cleared. Initialize it again to continue operation.");
            }

            return this.key;
        }

        protected abstract byte[] DerivePassword(byte[] Password);

        public virtual void Clear()
        {
            // Repeated calls do nothing; the key is destroyed only once.
            if (!this.IsCleared)
            {
                ArrayUtilities.Destroy(this.key);

                this.IsCleared = true;
            }
        }

        public abstract Task SaveAsync();

        /// <summary>
        /// Serializes the container for signing: three length-prefixed algorithm flags, the
        /// derivation parameters' footprint, then each entry's footprint in list order.
        /// </summary>
        protected virtual byte[] GetBinaryFootprint()
        {
            lock (this.Sync)
            {
                const int FieldCount = 7;

                // Seven fixed slots come first; with two entries the array has 9 slots and the
                // entries fill slots 7 and 8.
                var arrays = new byte[this.Entries.Count + FieldCount][];
                try
                {
                    int i = FieldCount;

                    arrays[1] = this.AuthenticationType.GetBytes();
                    arrays[3] = this.EncryptionType.GetBytes();
                    arrays[5] = this.DerivationType.GetBytes();

                    // Each flag is preceded by its byte length as a uint, so flags of different
                    // lengths cannot produce the same byte stream.
                    arrays[0] = EndianSafeBitConverter.GetBytes((uint)arrays[1].Length);
                    arrays[2] = EndianSafeBitConverter.GetBytes((uint)arrays[3].Length);
                    arrays[4] = EndianSafeBitConverter.GetBytes((uint)arrays[5].Length);
                    arrays[6] = this.DerivationParameters.GetBinaryFootprint();

                    foreach (StorageObject obj in this.Entries)
                    {
                        arrays[i++] = obj.GetBinaryFootprint();
                    }

                    return arrays.Concatenate();
                }
                finally
                {
                    // The part arrays are destroyed once combined, whether or not building the
                    // result succeeded.
                    foreach (byte[] a in arrays)
                    {
                        a.Destroy();
                    }
                }
            }
        }

        /// <summary>
        /// Signs the current footprint with the given authenticator and stores the signature as
        /// Base64 in Mac; the footprint buffer is destroyed afterwards.
        /// </summary>
        protected virtual void UpdateMac(IMessageAuthenticator Authenticator)
        {
            using (IArray data = this.GetBinaryFootprint().AsIArray())
            {
                try
                {
                    using (IArray signature = Authenticator.CalculateSignature(data))
                    {
                        this.Mac = EndianSafeBitConverter.EncodeBase64(signature.GetUnderlyingArray(), 0, signature.Count);
                    }
                }
                finally
                {
                    data.GetUnderlyingArray().Destroy();
                }
            }
        }

        /// <summary>
        /// Builds a new object with the same name and children, replacing each entry marked for
        /// encryption with an entry holding its ciphertext; the input object is not modified.
        /// </summary>
        internal static StorageObject EncryptObject(StorageObject obj, IEncryptor encryptor)
        {
            var entries = new List<StorageEntry>(obj.Entries.Count);
            foreach (StorageEntry entry in obj.Entries.Values)
            {
                if (entry.IsCurrentlyEncrypted)
                {
                    // Encrypting twice would leave a value that one decryption cannot recover, so
                    // any entry already encrypted rejects the whole object.
                    throw new ArgumentException("An entry value was already encrypted.");
                }

                if (entry.ShouldValueBeEncrypted)
                {
                    byte[] value = entry.GetValue();
                    try
                    {
                        byte[] encrypted = encryptor.Encrypt(value.AsIArray()).ToArray();
                        // The new entry is flagged both as to-be-encrypted and as encrypted, which
                        // is what DecryptValue checks before decrypting.
                        entries.Add(new StorageEntry(entry.Key, true, true, encrypted));
                        continue;
                    }
                    finally
                    {
                        ArrayUtilities.Destroy(value);
                    }
                }

                // Entries not marked for encryption are reused as the same instance.
                entries.Add(entry);
            }

            if (obj.Children.Count > 0)
            {
                // Children are encrypted recursively with the same encryptor, so every level of
                // the tree is handled.
                return new StorageObject(obj.Name, entries, obj.Children.Select(x => EncryptObject(x, encryptor)));
            }

            return new StorageObject(obj.Name, entries);
        }
    }
}
