/*
 * Holds an elliptic-curve key as raw coordinate bytes X and Y, an optional private scalar D, and
 * the curve's name and identifier. It has three outward forms. ExportPublicBytes writes a
 * length-prefixed public binary that the byte-array constructor reads. Export writes a
 * StorageObject that Load reads. The plain field constructor is the third form, and Load also ends
 * in it. Clear wipes D and marks the key cleared, after which Export refuses to run.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.Utility
{
    public class EcKey : IEcKey, IAsymmetricKey, IClearable, IStorageExportable
    {
        public static EcKey Load(StorageObject Object, bool TryLoadPrivate, IStorageContainer Container = null)
        {
            if(Object == null)
                throw new ArgumentNullException(nameof(Object));

            try
            {
                // D is loaded only when requested, present, and either stored unencrypted or
                // decryptable through the supplied container. Otherwise the key comes back
                // public-only even if TryLoadPrivate was true.
                bool loadPrivate = TryLoadPrivate && Object.Entries.ContainsKey("D") && ((!Object.Entries["D"].IsCurrentlyEncrypted) || Container != null);

                var name = EndianSafeBitConverter.GetString(Object.Entries["CurveName"].GetValue());
                var id = EndianSafeBitConverter.GetString(Object.Entries["CurveId"].GetValue());
                var x = Object.Entries["X"].GetValue();
                var y = Object.Entries["Y"].GetValue();
                if(loadPrivate)
                {
                    byte[] d = Object.Entries["D"].IsCurrentlyEncrypted ? Container.DecryptValue(Object.Entries["D"]) : Object.Entries["D"].GetValue();

                    return new EcKey(x, y, d, name, id);
                }
                return new EcKey(x, y, null, name, id);
            }
            catch(Exception e)
            {
                // Any failure is rewrapped as ArgumentException with the original as inner
                // exception. This includes a missing CurveName, CurveId, X or Y entry and a
                // decryption error.
                throw new ArgumentException("The provided XML could not be parsed.", e);
            }
        }

        public string CurveName { get; }
        public string CurveId { get; }
        public byte[] X { get; }
        public byte[] Y { get; }
        public bool HasPrivateInformation { get; }
        public byte[] D { get; }
        public bool IsCleared { get; protected set; }

        public EcKey(byte[] Data) : this(Data, 0) { }

        public EcKey(byte[] Data, int StartingIndex) : this(Data, ref StartingIndex) { }

        /// <summary>
        /// Reads the layout ExportPublicBytes writes: curve name, curve id, X and Y, each prefixed
        /// by its length, and advances StartingIndex past them. No private part is read, so D stays
        /// null and HasPrivateInformation stays false.
        /// </summary>
        public EcKey(byte[] Data, ref int StartingIndex)
        {
            var nameLen = checked((int)EndianSafeBitConverter.GetUInt(Data, ref StartingIndex));
            CurveName = EndianSafeBitConverter.GetString(Data, StartingIndex, nameLen);
            StartingIndex = checked(StartingIndex + nameLen);
            var idLen = checked((int)EndianSafeBitConverter.GetUInt(Data, ref StartingIndex));
            CurveId = EndianSafeBitConverter.GetString(Data, StartingIndex, idLen);
            StartingIndex = checked(StartingIndex + idLen);

            var xLen = checked((int)EndianSafeBitConverter.GetUInt(Data, ref StartingIndex));
            X = ArrayUtilities.Copy(Data, StartingIndex, xLen);
            StartingIndex = checked(StartingIndex + xLen);
            var yLen = checked((int)EndianSafeBitConverter.GetUInt(Data, ref StartingIndex));
            Y = ArrayUtilities.Copy(Data, StartingIndex, yLen);
            StartingIndex = checked(StartingIndex + yLen);
        }

        public EcKey(byte[] X, byte[] Y, byte[] D, string CurveName, string CurveId)
        {
            this.X = X ?? throw new ArgumentNullException(nameof(X));
            this.Y = Y ?? throw new ArgumentNullException(nameof(Y));
            this.D = D;
            this.CurveName = CurveName ?? throw new ArgumentNullException(nameof(CurveName));
            this.CurveId = CurveId ?? throw new ArgumentNullException(nameof(CurveId));

            // HasPrivateInformation is fixed here from whether D was supplied, and Clear does not
            // change it.
            HasPrivateInformation = D != null;
        }

        public virtual byte[] ExportPublicBytes()
        {
            var name = EndianSafeBitConverter.GetBytes(CurveName);
            var nLen = EndianSafeBitConverter.GetBytes((uint)name.Length);
            var id = EndianSafeBitConverter.GetBytes(CurveId);
            var iLen = EndianSafeBitConverter.GetBytes((uint)id.Length);
            var xLen = EndianSafeBitConverter.GetBytes((uint)X.Length);
            var yLen = EndianSafeBitConverter.GetBytes((uint)Y.Length);

            return ArrayUtilities.Concatenate(nLen, name, iLen, id, xLen, X, yLen, Y);
        }

        public StorageObject Export()
        {
            if(IsCleared)
                throw new InvalidOperationException("The EcKey was cleared.");

            var entries = new List<StorageEntry>
            {
                new StorageEntry("CurveName", false, false, EndianSafeBitConverter.GetBytes(CurveName)),
                new StorageEntry("CurveId", false, false, EndianSafeBitConverter.GetBytes(CurveId)),
                new StorageEntry("X", false, false, X),
                new StorageEntry("Y", false, false, Y)
            };

            // D is the only entry created with its first flag set, and it is added only when
            // private information exists.
            if(HasPrivateInformation)
                entries.Add(new StorageEntry("D", true, false, D));

            return new StorageObject("EcKey", entries);
        }

        public virtual void Clear()
        {
            IsCleared = true;
            // Only D is destroyed; X, Y and the curve fields stay readable. IsCleared is set even
            // for public-only keys.
            if(HasPrivateInformation)
                ArrayUtilities.Destroy(D);
        }
    }
}
