/*
 * Holds Diffie-Hellman domain parameters (prime P, generator G, subgroup order Q) with a bit
 * strength and a primality certainty, and converts them to and from XML and a length-prefixed
 * binary form. Every constructor ends by calling ValidateParameters(false), so an instance always
 * passes the structural checks, while the slower probable-prime tests run only when a caller asks
 * for them. GetBinary and the byte-array constructor share one layout, and GetXml and the XElement
 * constructor share element names, so each pair round-trips. Equality compares all five values,
 * and hash codes are built from byte sums so equal instances hash alike.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Org.BouncyCastle.Math;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.Utility
{
    public class DiffieHellmannParameters : IDiffieHellmannParameters, IKeyExchangeParameters, IEquatable<IDiffieHellmannParameters>
    {
        public byte[] P { get; }
        public byte[] G { get; }
        public byte[] Q { get; }
        public uint Strength { get; }
        public uint Certainty { get; }

        public DiffieHellmannParameters(XElement Xml)
        {
            if(Xml == null)
                throw new ArgumentNullException(nameof(Xml));

            // A missing element makes Element return null, so the Value access throws; Strength
            // and Certainty must parse as unsigned decimal text.
            P = EndianSafeBitConverter.DecodeBase64(Xml.Element("P").Value);
            G = EndianSafeBitConverter.DecodeBase64(Xml.Element("G").Value);
            Q = EndianSafeBitConverter.DecodeBase64(Xml.Element("Q").Value);
            Strength = uint.Parse(Xml.Element("Strength").Value);
            Certainty = uint.Parse(Xml.Element("Certainty").Value);

            if(!ValidateParameters(false))
                throw new ArgumentException("The parameters failed to validate.");
        }

        public DiffieHellmannParameters(byte[] Data) : this(Data, 0) { }

        public DiffieHellmannParameters(byte[] Data, int StartingIndex) : this(Data, ref StartingIndex) { }

        /// <summary>
        /// Reads, in order, a length-prefixed P, G and Q followed by Strength and Certainty. It
        /// leaves StartingIndex just past the consumed bytes, so a caller can keep parsing the same
        /// buffer.
        /// </summary>
        public DiffieHellmannParameters(byte[] Data, ref int StartingIndex)
        {
            if(Data == null)
                throw new ArgumentNullException(nameof(Data));
            try
            {
                var pLen = EndianSafeBitConverter.GetUInt(Data, ref StartingIndex);
                // The checked casts turn a length prefix above int.MaxValue into an
                // OverflowException, which the catch below rewraps as ArgumentException. A
                // validation failure inside the try is not caught and surfaces as its own
                // ArgumentException.
                P = ArrayUtilities.Copy(Data, StartingIndex, checked((int)pLen));
                StartingIndex = checked(StartingIndex + (int)pLen);

                var gLen = EndianSafeBitConverter.GetUInt(Data, ref StartingIndex);
                G = ArrayUtilities.Copy(Data, StartingIndex, checked((int)gLen));
                StartingIndex = checked(StartingIndex + (int)gLen);

                var qLen = EndianSafeBitConverter.GetUInt(Data, ref StartingIndex);
                Q = ArrayUtilities.Copy(Data, StartingIndex, checked((int)qLen));
                StartingIndex = checked(StartingIndex + (int)qLen);

                Strength = EndianSafeBitConverter.GetUInt(Data, ref StartingIndex);
                Certainty = EndianSafeBitConverter.GetUInt(Data, ref StartingIndex);

                if(!ValidateParameters(false))
                    throw new ArgumentException("The parameters failed to validate.");
            }
            catch(OverflowException e)
            {
            	throw new ArgumentException("The data could not be parsed, because some parameters were longer than what the implementation permits (int.MaxValue).", e);
            }
        }

        public DiffieHellmannParameters(byte[] P, byte[] G, byte[] Q, uint Strength, uint Certainty)
        {
            this.P = P ?? throw new ArgumentNullException(nameof(P));
            this.G = G ?? throw new ArgumentNullException(nameof(G));
            this.Q = Q ?? throw new ArgumentNullException(nameof(Q));
            this.Strength = Strength;
            this.Certainty = Certainty;

            if(!ValidateParameters(false))
                throw new ArgumentException("The parameters failed to validate.");
        }

        /// <summary>
        /// Validates the Diffie-Hellman parameters.
        /// </summary>
        /// <param name="DoCheckCertainty">
        /// Whether to execute the Rabin-Miller test. Note that if
        /// this value is true, the current thread's execution will block
        /// until the check is complete.
        /// </param>
        /// <returns>Whether the validation successful.</returns>
        public bool ValidateParameters(bool DoCheckCertainty)
        {
            var generator = EndianSafeBitConverter.BytesToBcBigInteger(G);
            var prime = EndianSafeBitConverter.BytesToBcBigInteger(P);
            var qPrime = EndianSafeBitConverter.BytesToBcBigInteger(Q);

            //STRENGTH CHECKS
            if(prime.BitLength != Strength)
                return false;

            //MIN BIT LENGTH CHECK
            if(Strength > 3000)
            {
                // The minimum size of Q grows with the prime. Above 3000 bits Q needs at least 256
                // bits, from 1001 to 3000 bits it needs at least 128, and primes of 1000 bits or
                // fewer have no Q minimum.
                if(qPrime.BitLength < 256)
                    return false;
            }
            else if(Strength > 1000 && qPrime.BitLength < 128)
                return false;

            //CO-PRIME CHECK
            if(!generator.Gcd(prime).Equals(BigInteger.One))
                return false;

            //BETWEEN ONE AND prime CHECK
            if(generator.CompareTo(prime) >= 0 || generator.CompareTo(BigInteger.One) <= 0)
                return false;

            // G raised to Q modulo P must equal one, so G lies in a subgroup whose order divides
            // Q.
            if(!generator.ModPow(qPrime, prime).Equals(BigInteger.One))
                return false;

            // Q must divide P − 1, which a subgroup of order Q modulo P requires.
            if(!prime.Subtract(BigInteger.One).Mod(qPrime).Equals(BigInteger.Zero))
                return false;

            if(DoCheckCertainty)
            {
                int c;
                try
                {
                    // IsProbablePrime takes an int, so a Certainty above int.MaxValue is reported
                    // as ArgumentException rather than truncated.
                    c = checked((int)Certainty);
                }
                catch(OverflowException e)
                {
                    throw new ArgumentException("The Certainty value is too high to allow proper checking.", e);
                }
                if(!prime.IsProbablePrime(c))
                    return false;
                if(!qPrime.IsProbablePrime(c))
                    return false;
            }

            return true;
        }

        /// <inheritdoc />
        public virtual XElement GetXml()
        {
            XElement xml = new XElement("DiffieHellmannParameters");
            xml.Add(new XElement("P", EndianSafeBitConverter.EncodeBase64(P)));
            xml.Add(new XElement("G", EndianSafeBitConverter.EncodeBase64(G)));
            xml.Add(new XElement("Q", EndianSafeBitConverter.EncodeBase64(Q)));
            xml.Add(new XElement("Strength", Strength.ToString()));
            xml.Add(new XElement("Certainty", Certainty.ToString()));
            return xml;
        }

        /// <inheritdoc />
        public virtual byte[] GetBinary()
        {
            // Each byte array is preceded by its length as a uint, which is the prefix the
            // byte-array constructor reads back.
            var pLen = EndianSafeBitConverter.GetBytes((uint)P.Length);
            var gLen = EndianSafeBitConverter.GetBytes((uint)G.Length);
            var qLen = EndianSafeBitConverter.GetBytes((uint)Q.Length);
            var strengths = EndianSafeBitConverter.GetBytes(Strength);
            var certainty = EndianSafeBitConverter.GetBytes(Certainty);

            return ArrayUtilities.Concatenate(pLen, P, gLen, G, qLen, Q, strengths, certainty);
        }

        #region Overriden
        /// <summary>
        /// Any IDiffieHellmannParameters implementation can compare equal to this one, not only
        /// this class.
        /// </summary>
        public override bool Equals(object Other) => Other is IDiffieHellmannParameters && Equals((IDiffieHellmannParameters)Other);

        public override int GetHashCode()
        {
            // Summing the bytes of each array means equal arrays always give equal hashes, which
            // keeps this consistent with Equals; different arrays with the same byte sum collide.
            return Certainty.GetHashCode() + Strength.GetHashCode() + P.Sum(x => x).GetHashCode() +
                Q.Sum(x => x).GetHashCode() + G.Sum(x => x).GetHashCode();
        }
        #endregion

        #region IEquatable
        public bool Equals(IDiffieHellmannParameters Other)
        {
            //Cheapest checks go first
            if(Other == null || Other.Certainty != Certainty)
                return false;
            if(Other.Strength != Strength)
                return false;
            if(!Other.P.SequenceEqual(P))
                return false;
            if(!Other.Q.SequenceEqual(Q))
                return false;
            if(!Other.G.SequenceEqual(G))
                return false;
            return true;
        }
        #endregion
    }
}
