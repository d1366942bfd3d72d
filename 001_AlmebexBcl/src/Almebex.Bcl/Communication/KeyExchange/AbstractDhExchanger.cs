using System;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Communication.KeyExchange
{
    /// <summary>
    ///     Base class for DH and EC-DH key exchange.
    /// </summary>
    public abstract class AbstractDhExchanger : AbstractCommunicationHandler
    {
        /// <summary>
        ///     The exchanger handling the key exchange.
        /// </summary>
        protected Security.KeyExchange.IDhExchanger DhExchanger { get; set; }

        /// <summary>
        ///     Salt created by this instance.
        /// </summary>
        protected byte[] OwnSalt { get; }

        /// <summary>
        ///     APPINFO element used to derive the key.
        /// </summary>
        protected byte[] AppInfo { get; }

        /// <summary>
        ///     Returns <c>true</c> if the underlying key exchange requests additional user input.
        /// </summary>
        protected bool HasUserPasswordInput { get; }

        /// <summary>
        ///     Creates a new <see cref="AbstractDhExchanger" />.
        /// </summary>
        /// <param name="Context">The underlying communication context.</param>
        /// <param name="OwnSalt">Own random salt bytes used to derive the key.</param>
        /// <param name="DhType">Key exchange method name. (DH or EC-DH)</param>
        /// <param name="Cipher">Cipher method name.</param>
        /// <param name="HasUserPasswordInput">
        ///     <c>true</c> if the user password is needed to derive the key; <c>false</c>
        ///     otherwise.
        /// </param>
        /// <param name="ArrayFactory">Architecture specific array factory.</param>
        protected AbstractDhExchanger (ICommunicationContext Context, byte[] OwnSalt, byte[] DhType, byte[] Cipher, bool HasUserPasswordInput, IArrayFactory ArrayFactory) : base (Context, ArrayFactory)
        {
            // The salt is required. A null salt throws here rather than later, during key
            // derivation.
            this.OwnSalt = OwnSalt ?? throw new ArgumentNullException (nameof (OwnSalt));
            this.HasUserPasswordInput = HasUserPasswordInput;

            // AppInfo is built from the method names, so both sides derive the same key only when
            // they agree on both the exchange type and the cipher type.
            AppInfo = CreateAppInfo (DhType, Cipher);
        }

        /// <summary>
        ///     Creates a new <see cref="AbstractDhExchanger" />.
        /// </summary>
        /// <param name="Context">The underlying communication context.</param>
        /// <param name="OwnSalt">Own random salt bytes used to derive the key.</param>
        /// <param name="AppInfo">A composed array of Application specific information with pre-defined semantics.</param>
        /// <param name="HasUserPasswordInput">
        ///     <c>true</c> if the user password is needed to derive the key; <c>false</c>
        ///     otherwise.
        /// </param>
        /// <param name="ArrayFactory">Architecture specific array factory.</param>
        protected AbstractDhExchanger (ICommunicationContext Context, byte[] OwnSalt, byte[] AppInfo, bool HasUserPasswordInput, IArrayFactory ArrayFactory) : base (Context, ArrayFactory)
        {
            this.OwnSalt = OwnSalt ?? throw new ArgumentNullException (nameof (OwnSalt));
            this.HasUserPasswordInput = HasUserPasswordInput;

            // AppInfo supplied by the caller is used as given. It must match the other side's
            // bytes exactly, or the two derived keys differ.
            this.AppInfo = AppInfo ?? throw new ArgumentNullException (nameof (AppInfo));
        }

        /// <summary>
        ///     Creates a new APPINFO array.
        /// </summary>
        /// <param name="DhType">Key exchange method name. (DH or EC-DH)</param>
        /// <param name="Cipher">Cipher method name.</param>
        /// <returns>The new APPINFO array.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="DhType"/> or <paramref name="Cipher"/> was null.</exception>
        public byte[] CreateAppInfo (byte[] DhType, byte[] Cipher)
        {
            if (DhType == null)
                throw new ArgumentNullException (nameof (DhType));

            if (Cipher == null)
                throw new ArgumentNullException (nameof (Cipher));

            // Layout is a fixed prefix, DhType, a space, Cipher, ". " and then a fixed trailing
            // text. This array feeds key derivation on both ends. Changing any constant string or
            // its encoding changes every derived key, and peers that still use the existing bytes
            // can no longer interoperate.
            return ArrayUtilities.Concatenate (
                                               EndianSafeBitConverter.GetBytes ("ProjectAlmebex, "),
                                               DhType,
                                               EndianSafeBitConverter.GetBytes (" "),
                                               Cipher,
                                               EndianSafeBitConverter.GetBytes (". "),
                                               EndianSafeBitConverter.GetBytes ("We built the most powerfull computer and transcended mathematics in order to break their encryption, only to find... flat chested anime girls with outstandingly nicely shaped bottoms."));
        }

        /// <summary>
        ///     Creates a new resulting <see cref="KeyMaterial" />.
        /// </summary>
        /// <param name="KeyMaterial">Derived key.</param>
        /// <param name="InitiatorSalt">Salt transmitted by the initiator.</param>
        /// <param name="ListenerSalt">Salt transmitted by the listener.</param>
        /// <returns>The result generated.</returns>
        protected RawKeyMaterial CreateResult (byte[] KeyMaterial, byte[] InitiatorSalt, byte[] ListenerSalt) => new RawKeyMaterial (KeyMaterial, ArrayUtilities.Concatenate (InitiatorSalt, ListenerSalt), AppInfo);

        /// <summary>
        ///     Creates a new resulting <see cref="KeyMaterial" /> for password derived keys.
        /// </summary>
        /// <param name="KeyMaterial">Derived key.</param>
        /// <param name="InitiatorSalt">Salt transmitted by the initiator.</param>
        /// <param name="ListenerSalt">Salt transmitted by the listener.</param>
        /// <returns>The result generated.</returns>
        /// <remarks>
        ///     This function splits the salts in half: first half is used for key derivation, second half is used to
        ///     derive the key encryption key.
        ///     This is in order to prevent issues with salt/password mixing.
        /// </remarks>
        protected RawKeyMaterial CreateResultWithPassword (byte[] KeyMaterial, byte[] InitiatorSalt, byte[] ListenerSalt)
        {
            // The first half takes the floor of the length and the second half takes the rest. A
            // 256-byte salt splits into 128 + 128, and a 5-byte salt into 2 + 3.
            var FirstInitiatorHalf = ArrayUtilities.Copy (InitiatorSalt, 0, InitiatorSalt.Length / 2);
            var SecondInitiatorHalf = ArrayUtilities.Copy (InitiatorSalt, InitiatorSalt.Length / 2, InitiatorSalt.Length - (InitiatorSalt.Length / 2));

            var FirstListenerHalf = ArrayUtilities.Copy (ListenerSalt, 0, ListenerSalt.Length / 2);
            var SecondListenerHalf = ArrayUtilities.Copy (ListenerSalt, ListenerSalt.Length / 2, ListenerSalt.Length - (ListenerSalt.Length / 2));

            // The key salt is the initiator's first half followed by the listener's first half.
            // The password salt is the two second halves in the same order. Both sides must pass
            // InitiatorSalt and ListenerSalt in these roles, whichever side they are on, or the
            // combined salts differ.
            var ret = new RawKeyMaterial (
                                          KeyMaterial,
                                          ArrayUtilities.Concatenate (FirstInitiatorHalf, FirstListenerHalf),
                                          ArrayUtilities.Concatenate (SecondInitiatorHalf, SecondListenerHalf),
                                          AppInfo);

            // The temporary halves are wiped once the combined salts have been built.
            ArrayUtilities.Destroy (FirstInitiatorHalf);
            ArrayUtilities.Destroy (SecondInitiatorHalf);
            ArrayUtilities.Destroy (FirstListenerHalf);
            ArrayUtilities.Destroy (SecondListenerHalf);

            return ret;
        }
    }
}
