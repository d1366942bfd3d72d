using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Almebex.Bcl.Utility;
using System.Collections;

namespace Almebex.Bcl.Protocol.Transfer
{
    /// <summary>
    /// An immutable class which describes how certain data structures are to be transfered.
    /// </summary>
    public class TransferDescription : ITransferDescription 
    {
        /// <summary>
        /// A field to keep track of the transfer elements.
        /// </summary>
        protected IDictionary<ulong, ITransferElement> elements;
        /// <summary>
        /// A field to keep track of the description's auxiliary fields.
        /// </summary>
        protected IDictionary<string, byte[]> auxiliaryFields;

        /// <summary>
        /// The name of the transfer description.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Whether the transfer is to be embedded into other transfer descriptions.
        /// </summary>
        public bool IsEmbedded { get; }

        /// <summary>
        /// Gets the read-only dictionary of the transfer elements.
        /// </summary>
        public IReadOnlyDictionary<ulong, ITransferElement> Elements 
        {
            // This wraps the live dictionary rather than taking a snapshot. Elements added later
            // are visible through it.
            get { return new ReadOnlyDictionary<ulong, ITransferElement>(elements); }
        }

        /// <summary>
        /// Gets the root element of the transfer.
        /// </summary>
        public ITransferElement RootElement
        {
            // ID 0 is the root. FinalizeElements runs in every constructor and makes sure that
            // entry exists.
            get { return elements[0]; } // Convention.
        }

        /// <summary>
        /// Gets the read-only dictionary of the transfer's auxiliary fields.
        /// </summary>
        public IReadOnlyDictionary<string, byte[]> AuxiliaryFields {
            get { return new ReadOnlyDictionary<string, byte[]>(auxiliaryFields); }
        }

        /// <summary>
        /// Constructs a blank TransferDescription with a given Name.
        /// Does not include any auxiliary fields.
        /// </summary>
        /// <param name="Name">The name of the TransferDescription.</param>
        public TransferDescription(string Name) :
            this(Name, new List<ITransferElement>(), new Dictionary<string, byte[]>())
        { }

        /// <summary>
        /// Constructs a blank TransferDescription with a given Name and auxiliary fields.
        /// </summary>
        /// <param name="Name">The name of the TransferDescription.</param>
        /// <param name="AuxiliaryFields">The auxiliary fields of the TransferDescription.</param>
        public TransferDescription(string Name, IDictionary<string, byte[]> AuxiliaryFields) :
            this(Name, new List<ITransferElement>(), AuxiliaryFields)
        { }

        /// <summary>
        /// Constructs a TransferDescription with a given Name and a set of TransferElements.
        /// </summary>
        /// <param name="Name">The name of the TransferDescription.</param>
        /// <param name="Elements">The elements from which to construct.</param>
        public TransferDescription(string Name, IEnumerable<ITransferElement> Elements) :
            this(Name, Elements, new Dictionary<string, byte[]>())
        { }

        /// <summary>
        /// Constructs a TransferDescription with a given Name and a set of TransferElements.
        /// </summary>
        /// <param name="Name">The name of the TransferDescription.</param>
        /// <param name="Elements">The elements from which to construct.</param>
        public TransferDescription(string Name, IEnumerable<ITransferElement> Elements, IDictionary<string, byte[]> AuxiliaryFields)
        {
            IsEmbedded = false;
            this.Name = Name ?? throw new ArgumentNullException(nameof(Name));
            // ToDictionary throws ArgumentException when two elements share an ID.
            elements = (Elements ?? throw new ArgumentNullException(nameof(Elements))).ToDictionary(x => x.ID);
            // The dictionary is stored as given, not copied. AddAuxiliaryField therefore also
            // changes the caller's dictionary.
            auxiliaryFields = AuxiliaryFields ?? throw new ArgumentNullException(nameof(AuxiliaryFields));
            FinalizeElements();
        }

        /// <summary>
        /// Constructs a TransferDescription from an array.
        /// </summary>
        /// <param name="Data">The array containing the description.</param>
        public TransferDescription(byte[] Data) : this(Data, 0, Data.Length) { }

        /// <summary>
        /// Constructs a TransferDescription from an array.
        /// </summary>
        /// <param name="Data">The array containing the description.</param>
        /// <param name="StartingIndex">The index in the array from which to start reading.</param>
        /// <param name="Count">The maximal count of data to be read.</param>
        public TransferDescription(byte[] Data, int StartingIndex, int Count)
        {
            if (Data == null)
            {
                throw new ArgumentNullException(nameof(Data));
            }
            // Comparing against Data.Length - StartingIndex avoids overflowing StartingIndex +
            // Count. After this check End never exceeds Data.Length.
            if (StartingIndex < 0 || Count < 0 || Count > Data.Length - StartingIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(Count));
            }
            // Layout: a 2-byte name length, the name, a flag byte, then auxiliary fields (a 1-byte
            // name length, the name, a 2-byte value length, the value) ended by a zero byte, and
            // finally the elements.
            int End = StartingIndex + Count;

            EnsureAvailable(StartingIndex, 2, End);
            ushort NameLength = EndianSafeBitConverter.GetUShort(Data, ref StartingIndex);
            // The extra byte covers the flag that is read right after the name.
            EnsureAvailable(StartingIndex, NameLength + 1, End);
            Name = EndianSafeBitConverter.GetString(Data, StartingIndex, NameLength);
            StartingIndex += NameLength;
            // Any value of 128 or above means embedded. GetBytes writes either 128 or 0.
            if(Data[StartingIndex++] >= 128)
            {
                IsEmbedded = true;
            }
            else
            {
                IsEmbedded = false;
            }

            auxiliaryFields = new Dictionary<string, byte[]>();
            byte CurrentFieldLength;
            EnsureAvailable(StartingIndex, 1, End);
            while((CurrentFieldLength = Data[StartingIndex]) != 0)
            {
                // The extra 2 bytes cover the value length that follows the field name. The range
                // starts after the field's own length byte.
                EnsureAvailable(StartingIndex + 1, CurrentFieldLength + 2, End);
                string FieldName = EndianSafeBitConverter.GetString(Data, StartingIndex + 1, Data[StartingIndex]);
                StartingIndex += Data[StartingIndex];
                StartingIndex++;
                ushort CurrentValueLength = EndianSafeBitConverter.GetUShort(Data, ref StartingIndex);
                // The extra byte reserves the next field's length byte or the terminator, so the
                // next loop test reads in bounds. Example: a 3-byte value at index 10 needs End to
                // be at least 14.
                EnsureAvailable(StartingIndex, CurrentValueLength + 1, End);
                byte[] CurrentValue = new byte[CurrentValueLength];
                Buffer.BlockCopy(Data, StartingIndex, CurrentValue, 0, CurrentValue.Length);
                StartingIndex += CurrentValueLength;
                // A duplicate field name makes Dictionary.Add throw ArgumentException.
                auxiliaryFields.Add(FieldName, CurrentValue);
            }
            // Skips the zero terminator of the field list.
            StartingIndex++;

            // All remaining bytes up to End belong to the elements.
            elements = TransferElement.ParseAllElements(Data, StartingIndex, End - StartingIndex);
            FinalizeElements();
        }

        /// <summary>
        /// Ensures that Length bytes starting at Index lie before End.
        /// </summary>
        private static void EnsureAvailable(int Index, int Length, int End)
        {
            // Written as Index > End - Length so that Index + Length cannot overflow. Example:
            // Index 10 and Length 4 fail for End 13 and pass for End 14.
            if (Index < 0 || Length < 0 || Index > End - Length)
            {
                throw new FormatException("The transfer description is truncated or malformed.");
            }
        }

        /// <summary>
        /// Ensures that the first element will always be a no-key element. 
        /// 
        /// Also sets up all relations.
        /// </summary>
        protected void FinalizeElements()
        {
            // When ID 0 is missing, a default TransferElement is added. For an embedded
            // description, AddElement throws NotSupportedException at this point.
            if(!Elements.ContainsKey(0))
            {
                AddElement(new TransferElement());
            }

            // Relations are rebuilt on every call, and GetBytes calls this each time it runs.
            TransferElement.SetRelations(Elements);
        }

        /// <summary>
        /// Adds an element to the collection of elements.
        /// </summary>
        /// <param name="Element">The element to be added.</param>
        public virtual void AddElement(ITransferElement Element)
        {
            if (IsEmbedded)
            {
                throw new NotSupportedException("Adding elements to an embedded transfer is not supported.");
            }
            // IDictionary.Add rejects a duplicate ID.
            elements.Add(Element.ID, Element);
        }

        /// <summary>
        /// Adds an auxiliary field with a given name and value.
        /// </summary>
        /// <param name="FieldName">The field name.</param>
        /// <param name="Value">The value of the field.</param>
        public virtual void AddAuxiliaryField(string FieldName, byte[] Value) {
            auxiliaryFields.Add(FieldName, Value);
        }

        /// <summary>
        /// Transforms the TransferDescription into an array of bytes.
        /// 
        /// FinalizeElements is called.
        /// </summary>
        /// <returns>The array of bytes.</returns>
        public virtual byte[] GetBytes()
        {
            // Must run first, because serialisation starts from element 0 below.
            FinalizeElements();
            var Result = new List<byte>();
            var NameBytes = EndianSafeBitConverter.GetBytes(Name);
            try
            {
                // The checked cast turns a name over 65535 bytes into a FormatException instead of
                // a wrapped length prefix.
                Result.AddRange(EndianSafeBitConverter.GetBytes(checked((ushort)NameBytes.Length)));
                Result.AddRange(NameBytes);
            }
            catch(OverflowException E)
            {
                throw new FormatException("The length of the name is too big.", E);
            }
            byte IsEmbeddedAsByte = 0;
            if (IsEmbedded)
            {
                // The reader takes any flag byte of 128 or above as embedded.
                IsEmbeddedAsByte += 128;
            }
            Result.Add(IsEmbeddedAsByte);
            foreach(var Field in AuxiliaryFields)
            {
                var FieldNameBytes = EndianSafeBitConverter.GetBytes(Field.Key);
                try
                {
                    // Field names are limited to 255 bytes. A zero length would be read back as
                    // the list terminator, so names must not be empty.
                    Result.Add(checked((byte)FieldNameBytes.Length));
                }
                catch(OverflowException E)
                {
                    throw new FormatException("The length of name of the auxiliary field \"" + Field.Key + "\" is too big.", E);
                }
                Result.AddRange(FieldNameBytes);
                try
                {
                    Result.AddRange(EndianSafeBitConverter.GetBytes(checked((ushort)Field.Value.Length)));
                }
                catch(OverflowException E)
                {
                    throw new FormatException("The length of auxiliary field \"" + Field.Key + "\" is too big.", E);
                }
                Result.AddRange(Field.Value);
            }
            // The terminator the reader stops at before it parses the elements.
            Result.Add(0);

            // Elements go last, because the reader hands all remaining bytes to ParseAllElements.
            Result.AddRange(elements[0].GetBytesRecursive());

            return Result.ToArray();
        }
    }
}
