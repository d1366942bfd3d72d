using Almebex.Bcl.Logging;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Almebex.Bcl.HighLevel.Utility
{
    /// <summary>
    /// An utlity class that manages the most basic types of storage containers managed
    /// by the Almebex BCL.
    /// </summary>
    public class CertificateStorageManager : ICertificateTruster, ICertificateProvider
    {
        /// <summary>
        /// The certificate factory that is used to load certificates from the container
        /// provided.
        /// </summary>
        protected ICertificateFactory Factory { get; }

        /// <summary>
        /// The container that this manager manages.
        /// </summary>
        protected IStorageContainer Container { get; }

        /// <summary>
        /// The certificate trust that represents an optional trusting authority that is
        /// used if the storage manager cannot decide if the provided certificate is trusted.
        /// </summary>
        protected ICertificateTruster Truster { get; }

        /// <summary>
        /// Create a new instance of a <see cref="CertificateStorageManager"/>.
        /// </summary>
        /// <param name="Factory">The certificate factory that is used to create certificate instances.</param>
        /// <param name="Container">The container to manage.</param>
        /// <param name="Truster">An alternative or additional truster of the storage container does not contain
        /// enough information in order to decide if the specified certificate is trusted.</param>
        public CertificateStorageManager(ICertificateFactory Factory, IStorageContainer Container, ICertificateTruster Truster = default)
        {
            // Truster may be null. IsTrustedAsync then answers Unknown for certificates that are
            // in neither list.
            this.Factory = Factory ?? throw new ArgumentNullException(nameof(Factory));
            this.Container = Container ?? throw new ArgumentNullException(nameof(Container));
            this.Truster = Truster;
        }
        #region Certificate store methods

        /// <summary>
        /// Adds the specified <see cref="ICertificate"/> to a "own" location. This is normally the
        /// same location that exists on the instance the <see cref="CertificateStorageManager"/> is
        /// attached to, and thus the certificate can be used as identification in a connection.
        /// Note: This method will throw if the provided certificate cannot sign content.
        /// </summary>
        /// <param name="Certificate">The <see cref="ICertificate"/> to add. The certificate NEEDS to
        /// be able to sign content.</param>
        public virtual void AddOwn(ICertificate Certificate)
        {
            if (Certificate == default)
            {
                throw new ArgumentNullException(nameof(Certificate));
            }
            // Checked before storing, so the own group only receives certificates that can sign.
            if (!Certificate.CanSign)
            {
                throw new ArgumentException("The provided certificate has to be able to sign.");
            }
            AddCertificate("OwnCertificates", Certificate);
        }

        /// <summary>
        /// Adds the specified <see cref="ICertificate"/> to a trusted location.
        /// </summary>
        /// <param name="Certificate">The <see cref="ICertificate"/> to add.</param>
        public virtual void AddTrusted(ICertificate Certificate)
        {
            if (Certificate == default)
            {
                throw new ArgumentNullException(nameof(Certificate));
            }
            AddCertificate("TrustedCertificates", Certificate);
        }

        /// <summary>
        /// Adds the specified <see cref="ICertificate"/> to a blacklisted location.
        /// </summary>
        /// <param name="Certificate">The <see cref="ICertificate"/> to add.</param>
        public virtual void AddBlacklisted(ICertificate Certificate)
        {
            if (Certificate == default)
            {
                throw new ArgumentNullException(nameof(Certificate));
            }
            AddCertificate("BlacklistedCertificates", Certificate);
        }

        /// <summary>
        /// Save the content if the manager.
        /// </summary>
        public virtual Task SaveAsync() => Container.SaveAsync();

        /// <summary>
        /// Returns a <see cref="List{T}"/> of all trusted certificates in this system.
        /// </summary>
        public virtual IEnumerable<ICertificate> GetTrustedCertificates() => GetCertificates("TrustedCertificates", false).ToList();

        /// <summary>
        /// Returns a <see cref="List{T}"/> of all blacklisted certificates in this system.
        /// </summary>
        public virtual IEnumerable<ICertificate> GetBlacklistedCertificates() => GetCertificates("BlacklistedCertificates", false).ToList();

        /// <summary>
        /// Returns a <see cref="List{T}"/> of all known certificates on this system.
        /// </summary>
        public virtual IEnumerable<ICertificate> GetCertificates() => GetCertificates("OwnCertificates", false).ToList();

        /// <summary>
        /// Returns a <see cref="List{T}"/> of all known certificates on this system that can sign.
        /// </summary>
        public virtual IEnumerable<ICertificate> GetCertificatesWithSinging() => GetCertificates("OwnCertificates", true).Where(x => x.CanSign).ToList();

        /// <summary>
        /// Returns a <see cref="ICertificate"/> of all known certificates on this system that can sign, in the supplied specific format with private keys.
        /// </summary>
        public ICertificate GetSpecificWithSigning(ICertificate Certificate)
        {
            // Groups are matched by exact name. SingleOrDefault throws if the container holds two
            // entries with that name.
            var storageGroup = Container.Entries.SingleOrDefault(x => x.Name == "OwnCertificates");
            if (storageGroup == default)
            {
                throw new ArgumentException("The specified certificate did not have a version that can sign.");
            }
            // Matching relies on the certificate's Equals accepting a storage object.
            var storageObject = storageGroup.Children.SingleOrDefault(x => Certificate.Equals(x));
            if (storageObject == default)
            {
                throw new ArgumentException("The specified certificate did not have a version that can sign.");
            }
            try
            {
                // Loads with private data, passing the same container.
                return Factory.Load(storageObject, true, Container);
            }
            catch (NotSupportedException e)
            {
                // Rewrapped so callers get an ArgumentException here too, as when the certificate
                // is missing.
                throw new ArgumentException("The specified certificate could not be loaded with the provided factory.", e);
            }

        }

        /// <summary>
        /// Returns true if the provided <see cref="ICertificate"/> is trusted, using all the measures
        /// available to this instance. Returns unknown if it cannot be decided based on the information available.
        /// </summary>
        /// <param name="Certificate">The <see cref="ICertificate"/> to verify.</param>
        public virtual async Task<CertificateTrustResult> IsTrustedAsync(ICertificate Certificate)
        {
            if (Certificate == default)
            {
                throw new ArgumentNullException(nameof(Certificate));
            }

            // Trusted only if the certificate is in the trusted list among entries that pass
            // Verify, and is not blacklisted. Both lists are reloaded from the container on every
            // call.
            if (GetTrustedCertificates().Where(x => x.Verify()).Contains(Certificate) && !GetBlacklistedCertificates().Contains(Certificate))
            {
                return CertificateTrustResult.Trusted;
            }
            else if (GetBlacklistedCertificates().Contains(Certificate))
            {
                return CertificateTrustResult.Untrusted;
            }
            else if (Truster != default)
            {
                return await Truster.IsTrustedAsync(Certificate).ConfigureAwait(false);
            }
            else
            {
                return CertificateTrustResult.Unknown;
            }
        }
        #endregion

        #region Util
        /// <summary>
        /// Adds the specified <see cref="ICertificate"/> to the storage with the name provided.
        /// </summary>
        /// <param name="StorageName">The storage location to save the certificate in.</param>
        /// <param name="Certificate">The <see cref="ICertificate"/> to add.</param>
        protected void AddCertificate(string StorageName, ICertificate Certificate)
        {
            // A missing group is created holding just this certificate.
            var storageGroup = Container.Entries.SingleOrDefault(x => x.Name == StorageName);
            if (storageGroup == default)
            {
                Container.Add(new StorageObject(StorageName, new StorageEntry[] { }, new StorageObject[] { Certificate.Export() }));
            }
            else
            {
                // The old group must be removed before its replacement is added. Otherwise two
                // groups would share the name and later lookups with SingleOrDefault would throw.
                if (Container.Remove(storageGroup))
                {
                    // The replacement is built from the old group's entries, the new export and
                    // the old group.
                    Container.Add(new StorageObject(StorageName, storageGroup.Entries.Values, new StorageObject[] { Certificate.Export() }, storageGroup));
                }
                else
                {
                    throw new Exception("The previous storage object could not be removed.");
                }
            }
        }

        /// <summary>
        /// Get a list of certificates that are stored in the specified location.
        /// </summary>
        /// <param name="StorageName">The name of the location certificates.</param>
        /// <param name="DoTryLoadPrivate">True if the manager should attempt to load the private certificates.</param>
        protected IEnumerable<ICertificate> GetCertificates(string StorageName, bool DoTryLoadPrivate)
        {
            var storageGroup = Container.Entries.SingleOrDefault(x => x.Name == StorageName);
            if (storageGroup == default)
            {
                // A missing group gives an empty sequence rather than an error.
                return new ICertificate[] { };
            }
            else
            {
                // Loading is lazy and runs on each enumeration, which is why the public getters
                // materialise with ToList. A certificate the factory cannot load is skipped with
                // an information log, so one bad entry does not fail the whole list.
                return storageGroup.Children.SelectMany(x =>
                {
                    try
                    {
                        // The container is only passed when private data is requested.
                        return (new[] { Factory.Load(x, DoTryLoadPrivate, DoTryLoadPrivate ? Container : default) });
                    }
                    catch (NotSupportedException e)
                    {
                        Logger.Log(this, LogLevel.Information, "A certificate could not be loaded with the provided factory.", e, nameof(GetCertificates));
                    }
                    return new ICertificate[] { };
                });
            }
        }
        #endregion
    }
}
