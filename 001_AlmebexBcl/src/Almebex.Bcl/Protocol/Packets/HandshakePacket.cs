/*
 * Builds and parses the payloads of a handshake: a primary offer and response, a secondary offer
 * and response, refusals for each, and a signed certificate exchange. Most Create methods write
 * fields as length-prefixed byte strings, pass the payload to the inherited CreatePackets with a
 * packet type and Structure, then stamp each packet with a new value from the ISequenceProvider.
 * Each Parse method joins packets of the expected type with AssembleBinaryData and walks the
 * length prefixes with an index. A refusal is recognised only by payload length. The certificate
 * exchange is signed over placeholder packets whose signature area is zeroed, and ParseExchange
 * rebuilds that same block from the received data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static Almebex.Bcl.Utility.ArrayUtilities;
using static Almebex.Bcl.Utility.EndianSafeBitConverter;
using static Almebex.Bcl.Logging.Logger;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using Almebex.Bcl.Logging;
using System.Diagnostics.CodeAnalysis;
using Almebex.Bcl.Protocol.Packets.Structure;

namespace Almebex.Bcl.Protocol.Packets
{
    /// <summary>
    /// Stateless apart from the ArrayFactory passed to the base, so one instance can serve several
    /// handshakes as long as each call gets its own structure and sequence provider.
    /// </summary>
    public class HandshakePacket : Packet
    {
        public HandshakePacket([NotNull]IArrayFactory ArrayFactory)
            : base(ArrayFactory)
        {
        }

        /// <summary>
        /// Payload layout: for each version, a one-byte length and then its bytes, with a zero byte
        /// after the list; then for each pair, a length-prefixed certificate and a length-prefixed
        /// algorithm, with a zero byte after the list. For example, the version {01 02} plus a
        /// 3-byte certificate and 1-byte algorithm gives [2,01,02,0,3,c,c,c,1,a,0], 11 bytes.
        /// </summary>
        public virtual IEnumerable<IRawPacket> CreateHandshakeOffer([NotNull]IEnumerable<byte[]> OfferedProtocolVersions, [NotNull]IEnumerable<ValueTuple<byte[], byte[]>> OfferedCertificates, [NotNull]IPacketStructure Structure, [NotNull]ISequenceProvider SequenceProvider)
        {
            if (OfferedProtocolVersions == null)
            {
                throw new ArgumentNullException(nameof(OfferedProtocolVersions));
            }

            // Any() enumerates the sequence once here and again in the loop below, so the caller's
            // sequence must give the same items both times.
            if (OfferedProtocolVersions.Any() == false)
            {
                throw new ArgumentException($"At least one protocol version must be offered.", nameof(OfferedProtocolVersions));
            }

            if (OfferedCertificates == null)
            {
                throw new ArgumentNullException(nameof(OfferedCertificates));
            }

            if (OfferedCertificates.Any() == false)
            {
                throw new ArgumentException($"At least one certificate must be offered.", nameof(OfferedCertificates));
            }

            if (Structure == null)
            {
                throw new ArgumentNullException(nameof(Structure));
            }

            var Data = new List<byte>();

            try
            {
                foreach (var ProtocolVersion in OfferedProtocolVersions)
                {
                    // The checked cast limits each field to 255 bytes; a longer one throws
                    // OverflowException, which the catch below turns into ArgumentException.
                    Data.Add(checked((byte)ProtocolVersion.Length));
                    Data.AddRange(ProtocolVersion);
                }

                // ParseHandshakeOffer stops reading versions at the first zero length byte, so
                // this zero ends the version list.
                Data.Add(0);

                foreach (var (Certificate, Algorithm)in OfferedCertificates)
                {
                    Data.Add(checked((byte)Certificate.Length));
                    Data.AddRange(Certificate);
                    Data.Add(checked((byte)Algorithm.Length));
                    Data.AddRange(Algorithm);
                }

                // This zero ends the certificate list in the same way.
                Data.Add(0);

                var Result = CreatePackets(Data.ToArray(), KnownPacketTypes.HandshakeOffer, Structure);

                foreach (var Part in Result)
                {
                    // Each packet takes its own sequence value in enumeration order, so one call
                    // advances the provider once per packet it produces.
                    Part.SetPacketPart(KnownPacketParts.Sequence, GetBytes(SequenceProvider.IncreaseSequence()).AsIArray());
                }

                return Result;
            }
            catch (OverflowException Exception)
            {
                // The OverflowException is kept as the inner exception.
                throw new ArgumentException("An offered flag was too long.", Exception);
            }
        }

        /// <summary>
        /// Writes the one chosen version, certificate and algorithm, each with a one-byte length,
        /// followed by a zero byte. For example, a 1-byte version, 2-byte certificate and 1-byte
        /// algorithm give [1,v,2,c,c,1,a,0]. Even with all three empty the payload is 4 bytes, so
        /// it can't be taken for the 2-byte refusal.
        /// </summary>
        public virtual IEnumerable<IRawPacket> CreateHandshakeResponse([NotNull]byte[] ProtocolVersion, [NotNull]byte[] Certificate, [NotNull]byte[] Algorithm, [NotNull]IPacketStructure Structure, [NotNull]ISequenceProvider SequenceProvider)
        {
            if (ProtocolVersion == null)
            {
                throw new ArgumentNullException(nameof(ProtocolVersion));
            }

            if (Certificate == null)
            {
                throw new ArgumentNullException(nameof(Certificate));
            }

            if (Algorithm == null)
            {
                throw new ArgumentNullException(nameof(Algorithm));
            }

            if (Structure == null)
            {
                throw new ArgumentNullException(nameof(Structure));
            }

            var Data = new List<byte>();

            try
            {
                Data.Add(checked((byte)ProtocolVersion.Length));
                Data.AddRange(ProtocolVersion);
                Data.Add(checked((byte)Certificate.Length));
                Data.AddRange(Certificate);
                Data.Add(checked((byte)Algorithm.Length));
                Data.AddRange(Algorithm);
                // ParseHandshakeResponse doesn't read this trailing byte.
                Data.Add(0);

                var Result = CreatePackets(Data.ToArray(), KnownPacketTypes.HandshakeResponse, Structure);

                foreach (var Part in Result)
                {
                    Part.SetPacketPart(KnownPacketParts.Sequence, GetBytes(SequenceProvider.IncreaseSequence()).AsIArray());
                }

                return Result;
            }
            catch (OverflowException Exception)
            {
                throw new ArgumentException("An offered flag was too long.", Exception);
            }
        }

        /// <summary>
        /// Same layout as the certificate list in the primary offer: length-prefixed certificate
        /// and algorithm pairs ended by one zero byte, with no version list before it.
        /// </summary>
        public virtual IEnumerable<IRawPacket> CreateSecondaryHandshakeOffer([NotNull]IEnumerable<ValueTuple<byte[], byte[]>> OfferedCertificates, [NotNull]IPacketStructure Structure, [NotNull]ISequenceProvider SequenceProvider)
        {
            if (OfferedCertificates == null)
            {
                throw new ArgumentNullException(nameof(OfferedCertificates));
            }

            if (OfferedCertificates.Any() == false)
            {
                throw new ArgumentException($"At least one certificate must be offered.", nameof(OfferedCertificates));
            }

            if (Structure == null)
            {
                throw new ArgumentNullException(nameof(Structure));
            }

            var Data = new List<byte>();

            try
            {
                foreach (var (Certificate, Algorithm)in OfferedCertificates)
                {
                    Data.Add(checked((byte)Certificate.Length));
                    Data.AddRange(Certificate);
                    Data.Add(checked((byte)Algorithm.Length));
                    Data.AddRange(Algorithm);
                }

                Data.Add(0);

                var Result = CreatePackets(Data.ToArray(), KnownPacketTypes.SecondaryHandshakeOffer, Structure);

                foreach (var Part in Result)
                {
                    Part.SetPacketPart(KnownPacketParts.Sequence, GetBytes(SequenceProvider.IncreaseSequence()).AsIArray());
                }

                return Result;
            }
            catch (OverflowException Exception)
            {
                throw new ArgumentException("An offered flag was too long.", Exception);
            }
        }

        /// <summary>
        /// Writes the chosen certificate and algorithm, each with a one-byte length, with no
        /// terminator. The smallest payload is 2 bytes (both empty), which keeps it apart from the
        /// 1-byte secondary refusal.
        /// </summary>
        public virtual IEnumerable<IRawPacket> CreateSecondaryHandshakeResponse([NotNull]byte[] Certificate, [NotNull]byte[] Algorithm, [NotNull]IPacketStructure Structure, [NotNull]ISequenceProvider SequenceProvider)
        {
            if (Certificate == null)
            {
                throw new ArgumentNullException(nameof(Certificate));
            }

            if (Algorithm == null)
            {
                throw new ArgumentNullException(nameof(Algorithm));
            }

            if (Structure == null)
            {
                throw new ArgumentNullException(nameof(Structure));
            }

            var Data = new List<byte>();

            try
            {
                Data.Add(checked((byte)Certificate.Length));
                Data.AddRange(Certificate);
                Data.Add(checked((byte)Algorithm.Length));
                Data.AddRange(Algorithm);

                var Result = CreatePackets(Data.ToArray(), KnownPacketTypes.SecondaryHandshakeResponse, Structure);

                foreach (var Part in Result)
                {
                    Part.SetPacketPart(KnownPacketParts.Sequence, GetBytes(SequenceProvider.IncreaseSequence()).AsIArray());
                }

                return Result;
            }
            catch (OverflowException Exception)
            {
                throw new ArgumentException("An offered flag was too long.", Exception);
            }
        }

        /// <summary>
        /// A refusal is the two-byte payload [0,0] sent with the HandshakeResponse type;
        /// ParseHandshakeResponse reports false when the payload is exactly this long. It has no
        /// overflow handling because nothing here is cast.
        /// </summary>
        public virtual IEnumerable<IRawPacket> CreateHandshakeRefusal([NotNull]IPacketStructure Structure, [NotNull]ISequenceProvider SequenceProvider)
        {
            if (Structure == null)
            {
                throw new ArgumentNullException(nameof(Structure));
            }

            var Data = new List<byte> { 0, 0 };

            var Result = CreatePackets(Data.ToArray(), KnownPacketTypes.HandshakeResponse, Structure);

            foreach (var Part in Result)
            {
                Part.SetPacketPart(KnownPacketParts.Sequence, GetBytes(SequenceProvider.IncreaseSequence()).AsIArray());
            }

            return Result;
        }

        public virtual IEnumerable<IRawPacket> CreateSecondaryHandshakeRefusal([NotNull]IPacketStructure Structure, [NotNull]ISequenceProvider SequenceProvider)
        {
            if (Structure == null)
            {
                throw new ArgumentNullException(nameof(Structure));
            }

            // A secondary refusal is a single zero byte with the SecondaryHandshakeResponse type;
            // ParseSecondaryHandshakeResponse reports false for a 1-byte payload.
            var Data = new List<byte> { 0 };

            var Result = CreatePackets(Data.ToArray(), KnownPacketTypes.SecondaryHandshakeResponse, Structure);

            foreach (var Part in Result)
            {
                Part.SetPacketPart(KnownPacketParts.Sequence, GetBytes(SequenceProvider.IncreaseSequence()).AsIArray());
            }

            return Result;
        }

        /// <summary>
        /// Reverses CreateHandshakeOffer. Any failure while walking the payload, such as an
        /// IndexOutOfRangeException when no zero terminator comes before the end of the array, is
        /// logged and rethrown as ProtocolException.
        /// </summary>
        public virtual ValueTuple<IEnumerable<byte[]>, IEnumerable<ValueTuple<byte[], byte[]>>> ParseHandshakeOffer([NotNull]IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null)
            {
                throw new ArgumentNullException(nameof(Packets));
            }

            var Data = AssembleBinaryData(Packets, KnownPacketTypes.HandshakeOffer)
                .ToArray();

            try
            {
                var i = 0;

                var ProtocolVersions = new List<byte[]>();

                // Trace with [2,01,02,0,...]: i=0 reads length 2, copies bytes 1 and 2, i becomes
                // 3, and Data[3] is 0, so the loop ends with one version.
                while (Data[i] != 0)
                {
                    var Length = Data[i++];
                    ProtocolVersions.Add(Data.Copy(i, Length));
                    i += Length;
                }

                // Steps over the zero that ended the version list, so i points at the first
                // certificate length.
                i += 1;

                var OfferedCertificates = new List<ValueTuple<byte[], byte[]>>();

                // Each pass reads two length-prefixed fields, a certificate and then an algorithm,
                // and the loop ends at a zero certificate length.
                while (Data[i] != 0)
                {
                    var Length = Data[i++];
                    var Certificate = Data.Copy(i, Length);
                    i += Certificate.Length;
                    Length = Data[i++];
                    var Algorithm = Data.Copy(i, Length);
                    i += Algorithm.Length;
                    OfferedCertificates.Add((Certificate, Algorithm));
                }

                return (ProtocolVersions, OfferedCertificates);
            }
            catch (Exception Exception)
            {
                Log(this, LogLevel.Error, "Handshake offer could not be parsed.", Exception);
                throw new ProtocolException("Handshake offer could not be parsed.", Exception);
            }
        }

        /// <summary>
        /// Returns false with three empty arrays for a refusal. Otherwise it returns true with the
        /// version, certificate and algorithm read in the order CreateHandshakeResponse wrote them.
        /// </summary>
        public virtual ValueTuple<bool, byte[], byte[], byte[]> ParseHandshakeResponse([NotNull]IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null)
            {
                throw new ArgumentNullException(nameof(Packets));
            }

            var Data = AssembleBinaryData(Packets, KnownPacketTypes.HandshakeResponse)
                .ToArray();

            try
            {
                // Only the 2-byte refusal payload has this length, since an accepted response is
                // at least 4 bytes.
                if (Data.Length == 2)
                {
                    return (false, new byte[0], new byte[0], new byte[0]);
                }

                var i = 0;

                var Length = Data[i++];
                var ProtocolVersion = Data.Copy(i, Length);
                i += ProtocolVersion.Length;
                Length = Data[i++];
                var Certificate = Data.Copy(i, Length);
                i += Certificate.Length;
                Length = Data[i++];
                // The trailing zero that CreateHandshakeResponse appends comes after this field
                // and is left unread.
                var Algorithm = Data.Copy(i, Length);

                return (true, ProtocolVersion, Certificate, Algorithm);
            }
            catch (Exception Exception)
            {
                Log(this, LogLevel.Error, "Handshake response could not be parsed.", Exception);
                throw new ProtocolException("Handshake response could not be parsed.", Exception);
            }
        }

        /// <summary>
        /// Reads the same zero-terminated certificate and algorithm pairs as the second list of
        /// ParseHandshakeOffer, with no version list before them.
        /// </summary>
        public virtual IEnumerable<ValueTuple<byte[], byte[]>> ParseSecondaryHandshakeOffer([NotNull]IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null)
            {
                throw new ArgumentNullException(nameof(Packets));
            }

            var Data = AssembleBinaryData(Packets, KnownPacketTypes.SecondaryHandshakeOffer)
                .ToArray();

            try
            {
                var i = 0;

                var OfferedCertificates = new List<ValueTuple<byte[], byte[]>>();

                while (Data[i] != 0)
                {
                    var Length = Data[i++];
                    var Certificate = Data.Copy(i, Length);
                    i += Certificate.Length;
                    Length = Data[i++];
                    var Algorithm = Data.Copy(i, Length);
                    i += Algorithm.Length;
                    OfferedCertificates.Add((Certificate, Algorithm));
                }

                return OfferedCertificates;
            }
            catch (Exception Exception)
            {
                Log(this, LogLevel.Error, "Handshake offer could not be parsed.", Exception);
                throw new ProtocolException("Handshake offer could not be parsed.", Exception);
            }
        }

        public virtual ValueTuple<bool, byte[], byte[]> ParseSecondaryHandshakeResponse([NotNull]IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null)
            {
                throw new ArgumentNullException(nameof(Packets));
            }

            // The assembled data stays as the returned collection, read through Count and its
            // indexer; it is turned into a byte array only for each slice.
            var Data = AssembleBinaryData(Packets, KnownPacketTypes.SecondaryHandshakeResponse);

            try
            {
                // A 1-byte payload is what CreateSecondaryHandshakeRefusal sends; an accepted
                // response is at least 2 bytes.
                if (Data.Count == 1)
                {
                    return (false, new byte[0], new byte[0]);
                }

                var i = 0;

                var Length = Data[i++];
                var Certificate = Data.ToArray().Copy(i, Length);
                i += Certificate.Length;
                Length = Data[i++];
                var Algorithm = Data.ToArray().Copy(i, Length);

                return (true, Certificate, Algorithm);
            }
            catch (Exception Exception)
            {
                Log(this, LogLevel.Error, "Handshake response could not be parsed.", Exception);
                throw new ProtocolException("Handshake response could not be parsed.", Exception);
            }
        }

        /// <summary>
        /// The payload holds a certificate, an IV and a signature, each with a two-byte length. The
        /// signature covers HandshakeData followed by, for each packet, its sequence bytes then its
        /// data bytes. Those packets are built from a placeholder payload that is the same except
        /// that its signature bytes are zeros. The real packets then get the placeholders' sequence
        /// values, so ParseExchange can rebuild the block by zeroing the received signature. This
        /// only lines up when the signer's output length equals SignatureSize.
        /// </summary>
        public virtual IEnumerable<IRawPacket> CreateExchange([NotNull]byte[] Certificate, [NotNull]byte[] InitializationVector, [NotNull]byte[] HandshakeData, [NotNull]IMessageSigner Signer, [NotNull]ISequenceProvider Provider, [NotNull]IPacketStructure Structure)
        {
            if (Certificate == null)
            {
                throw new ArgumentNullException(nameof(Certificate));
            }

            if (InitializationVector == null)
            {
                throw new ArgumentNullException(nameof(InitializationVector));
            }

            if (HandshakeData == null)
            {
                throw new ArgumentNullException(nameof(HandshakeData));
            }

            if (Signer == null)
            {
                throw new ArgumentNullException(nameof(Signer));
            }

            if (Provider == null)
            {
                throw new ArgumentNullException(nameof(Provider));
            }

            var Data = new List<byte>();

            try
            {
                // The two-byte prefix allows up to 65535 bytes; a 300-byte certificate is prefixed
                // with 300 as two bytes, and 70000 bytes overflows into the ArgumentException
                // below.
                Data.AddRange(GetBytes(checked((ushort)Certificate.Length)));
            }
            catch (OverflowException Exception)
            {
                throw new ArgumentException($"{nameof(Certificate)} is longer than the maximum allowed.", nameof(Certificate), Exception);
            }

            Data.AddRange(Certificate);

            try
            {
                Data.AddRange(GetBytes(checked((ushort)InitializationVector.Length)));
            }
            catch (OverflowException Exception)
            {
                throw new ArgumentException("IV is longer than the maximum allowed.", nameof(InitializationVector), Exception);
            }

            Data.AddRange(InitializationVector);

            // Copies the prefix built so far. Data later gets the real signature, while this copy
            // gets the zero-filled placeholder.
            var SpaceHolder = Data.ToList();

            try
            {
                SpaceHolder.AddRange(GetBytes(checked((ushort)Signer.SignatureSize)));
            }
            catch (OverflowException Exception)
            {
                throw new ArgumentException($"The MAC produced by the {nameof(Signer)} is longer than the maximum allowed.", nameof(Signer), Exception);
            }

            // Zeros of the expected signature length stand in the signature's place, so the
            // placeholder has the size of the real payload.
            SpaceHolder.AddRange(new byte[Signer.SignatureSize]);

            // ToList fixes the placeholder packets, so each is given a sequence value only once
            // and the same values are reused below.
            var TempPackets = CreatePackets(SpaceHolder.ToArray(), KnownPacketTypes.CertificateExchange, Structure).ToList();

            var SignatureBlock = new List<byte>();
            foreach (var TempPacket in TempPackets)
            {
                // Sequence values are taken only here. The real packets copy these values and
                // don't advance the provider again.
                TempPacket.SetPacketPart(KnownPacketParts.Sequence, GetBytes(Provider.IncreaseSequence()).AsIArray());
                SignatureBlock.AddRange(TempPacket.GetPacketPart(KnownPacketParts.Sequence).ToArray());
                SignatureBlock.AddRange(TempPacket.GetData().ToArray());
            }

            // HandshakeData comes first in the signed input, followed by the placeholder block.
            var Signature = Signer.CalculateSignature(ArrayFactory.Concatenate(HandshakeData, SignatureBlock.ToArray()));

            Data.AddRange(GetBytes(checked((ushort)Signature.Count)));

            Data.AddRange(Signature);

            // Zip pairs real and placeholder packets by position and stops at the shorter list.
            // Because Zip is deferred, the sequence values are copied onto the real packets only
            // when the result is enumerated.
            return CreatePackets(Data.ToArray(), KnownPacketTypes.CertificateExchange, Structure)
                .Zip(TempPackets, (packet, tempPacket) => {
                    packet.SetPacketPart(KnownPacketParts.Sequence, tempPacket.GetPacketPart(KnownPacketParts.Sequence).Copy(ArrayFactory));
                    return packet;
                });
        }

        /// <summary>
        /// Returns the three fields plus the block the sender signed, so a caller can check the
        /// signature over it the way CreateExchange computed it. OtherStructure must split the
        /// payload the way the sender's structure did, or the rebuilt packets and their data won't
        /// match.
        /// </summary>
        public virtual (Byte[] Certificate, byte[] InitializationVector, byte[] Signature, byte[] SignatureBlock) ParseExchange([NotNull]IEnumerable<IRawPacket> Packets, [NotNull]IPacketStructure OtherStructure)
        {
            if (Packets == null)
            {
                throw new ArgumentNullException(nameof(Packets));
            }

            if (OtherStructure == null)
            {
                throw new ArgumentNullException(nameof(OtherStructure));
            }

            var Data = AssembleBinaryData(Packets, KnownPacketTypes.CertificateExchange)
                .ToArray();

            try
            {
                var i = 0;

                // GetUShort reads the two-byte length and moves i past it, since the copy below
                // starts at i.
                var Length = GetUShort(Data, ref i);

                // Each length is checked against what remains: with 10 bytes of data, i=2 and
                // Length=9, 11 > 10 throws, and the catch below reports it as ProtocolException.
                if (i + Length > Data.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(Packets));
                }

                var Certificate = new byte[Length];

                Buffer.BlockCopy(Data, i, Certificate, 0, Certificate.Length);

                i += Certificate.Length;

                Length = GetUShort(Data, ref i);

                if (i + Length > Data.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(Packets));
                }

                var InitializationVector = Data.Copy(i, Length);

                i += Length;

                Length = GetUShort(Data, ref i);

                if (i + Length > Data.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(Packets));
                }

                var Signature = new byte[Length];

                Buffer.BlockCopy(Data, i, Signature, 0, Signature.Length);

                // Zeroing the signature bytes in the assembled copy turns the data back into the
                // placeholder payload the sender packetised before signing.
                for (var j = i; j < i + Length; ++j)
                {
                    Data[j] = 0;
                }

                // The received packets supply the sequence values by position, in the order
                // Packets enumerates, matching how CreateExchange copied the placeholder sequences
                // onto the real packets.
                var SignatureBlock = CreatePackets(Data, KnownPacketTypes.CertificateExchange, OtherStructure)
                    .Zip(Packets, (packet, tempPacket) => {
                        packet.SetPacketPart(KnownPacketParts.Sequence, tempPacket.GetPacketPart(KnownPacketParts.Sequence).Copy(ArrayFactory));
                        return packet;
                    })
                    .Select(x => Concatenate(x.GetPacketPart(KnownPacketParts.Sequence).ToArray(), x.GetData().ToArray()))
                    .ToArray();

                // The per-packet byte arrays of sequence plus data are joined into one block, in
                // packet order.
                return (Certificate, InitializationVector, Signature, SignatureBlock.Concatenate());
            }
            catch (Exception Exception)
            {
                Log(this, LogLevel.Error, "Certificate exchange could not be parsed.", Exception);
                throw new ProtocolException("Certificate exchange could not be parsed.", Exception);
            }
        }
    }
}
