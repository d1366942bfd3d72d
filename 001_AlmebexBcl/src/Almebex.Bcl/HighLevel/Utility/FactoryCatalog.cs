using Almebex.Bcl.Communication.Cipher;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Almebex.Bcl.HighLevel.Utility
{
    /// <summary>
    /// An utility class that is used to pass all relevant factories around Almebex.
    /// </summary>
    public class FactoryCatalog
    {
        /// <summary>
        /// The certificate truster that is used to verify the validity of certificates.
        /// </summary>
        public ICertificateTruster CertificateTruster { get; }

        /// <summary>
        /// The certificate provider that is used to obtain certificates.
        /// </summary>
        public ICertificateProvider CertificateProvider { get; }

        /// <summary>
        /// The certificate factory that is used to create certificates from
        /// data lying in raw or buffered forms.
        /// </summary>
        public ICertificateFactory CertificateFactory { get; }

        /// <summary>
        /// A list of all types of certificates that are accepted by this
        /// instance for this client.
        /// </summary>
        public IReadOnlyList<(
            CertificateFlag,
            AsymmetricAuthenticationFlag)> AcceptedCertificateTypes
        { get; }

        /// <summary>
        /// A factory object that is used to create new instances of
        /// high-level cipher algorithms.
        /// </summary>
        public ICipherFactory CipherFactory { get; }

        /// <summary>
        /// The array factory that is used for the instantiation of dynamic arrays.
        /// </summary>
        public IArrayFactory ArrayFactory { get; }

        /// <summary>
        /// A list of all types of ciphers that are accepted for this instance.
        /// </summary>
        public IReadOnlyList<CipherFlag> AcceptedCipherTypes { get; }

        /// <summary>
        /// Create a new instance of a <see cref="FactoryCatalog"/> by specifying the required factories.
        /// They will all be used by supplying all recommended algorithms.
        /// </summary>
        /// <param name="CertificateTruster">The certificate truster that is used to verify the validity of certificates.</param>
        /// <param name="CertificateProvider">The certificate provider that is used to obtain certificates.</param>
        /// <param name="CertificateFactory">The certificate factory that is used to create certificates from data lying in raw or buffered forms.</param>
        /// <param name="CipherFactory">A factory object that is used to create new instances of high-level cipher algorithms.</param>
        /// <param name="ArrayFactory">The array factory that is used for the instantiation of dynamic arrays.</param>
        public FactoryCatalog(ICertificateTruster CertificateTruster, ICertificateProvider CertificateProvider, ICertificateFactory CertificateFactory,
                              ICipherFactory CipherFactory, IArrayFactory ArrayFactory)
        {
            // Every factory is required. A null one throws ArgumentNullException naming the
            // parameter before any factory is queried below.
            this.CertificateTruster = CertificateTruster
                ?? throw new ArgumentNullException(nameof(CertificateTruster));
            this.CertificateProvider = CertificateProvider
                ?? throw new ArgumentNullException(nameof(CertificateProvider));
            this.CertificateFactory = CertificateFactory
                ?? throw new ArgumentNullException(nameof(CertificateFactory));
            this.CipherFactory = CipherFactory
                ?? throw new ArgumentNullException(nameof(CipherFactory));
            this.ArrayFactory = ArrayFactory
                ?? throw new ArgumentNullException(nameof(ArrayFactory));
            // The recommended sets are copied with ToList and wrapped read-only. The catalog keeps
            // a fixed snapshot even if the factory later reports something else, and callers
            // cannot change the lists. This runs only after all null checks, so a missing factory
            // never surfaces here as a NullReferenceException.
            AcceptedCertificateTypes = new ReadOnlyCollection<(CertificateFlag, AsymmetricAuthenticationFlag)>(
                CertificateFactory.GetAllRecommended().ToList());
            // Ciphers get the same snapshot treatment from the cipher factory's recommended set.
            AcceptedCipherTypes = new ReadOnlyCollection<CipherFlag>(CipherFactory.GetAllRecommended().ToList());
        }

        /// <summary>
        /// Create a new instance of a <see cref="FactoryCatalog"/> by specifying the required factories.
        /// </summary>
        /// <param name="CertificateTruster">The certificate truster that is used to verify the validity of certificates.</param>
        /// <param name="CertificateProvider">The certificate provider that is used to obtain certificates.</param>
        /// <param name="CertificateFactory">The certificate factory that is used to create certificates from data lying in raw or buffered forms.</param>
        /// <param name="CipherFactory">A factory object that is used to create new instances of high-level cipher algorithms.</param>
        /// <param name="ArrayFactory">The array factory that is used for the instantiation of dynamic arrays.</param>
        /// <param name="AcceptedCipherTypes">A list of all types of ciphers that are accepted for this instance.</param>
        /// <param name="AcceptedCertificateTypes">A list of all types of certificates that are accepted by this instance.</param>
        public FactoryCatalog(ICertificateTruster CertificateTruster, ICertificateProvider CertificateProvider, ICertificateFactory CertificateFactory,
                              ICipherFactory CipherFactory, IArrayFactory ArrayFactory,
                              IEnumerable<(CertificateFlag, AsymmetricAuthenticationFlag)> AcceptedCertificateTypes, IEnumerable<CipherFlag> AcceptedCipherTypes)
            : this(CertificateTruster, CertificateProvider, CertificateFactory, CipherFactory, ArrayFactory)
        {
            // The chained constructor has already checked the factories and filled both lists with
            // the recommended sets. A null factory is therefore reported before a null list, and
            // both lists below replace those defaults.
            if (AcceptedCertificateTypes == default)
            {
                throw new ArgumentNullException(nameof(AcceptedCertificateTypes));
            }
            if (AcceptedCipherTypes == default)
            {
                throw new ArgumentNullException(nameof(AcceptedCipherTypes));
            }
            // Only requested types that the factory also supports are kept, in the requested order
            // and without duplicates, using the default equality of the tuple and its flags.
            // Requesting {A, B, A} from a factory supporting {B, A, C} gives {A, B}. No overlap
            // gives an empty list rather than an error.
            this.AcceptedCertificateTypes = new ReadOnlyCollection<(CertificateFlag, AsymmetricAuthenticationFlag)>(
                AcceptedCertificateTypes.Intersect(CertificateFactory.GetAllSupported()).ToList());
            // Ciphers are filtered the same way against the cipher factory's supported set.
            this.AcceptedCipherTypes = new ReadOnlyCollection<CipherFlag>(AcceptedCipherTypes.Intersect(CipherFactory.GetAllSupported()).ToList());
        }
    }
}
