using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Protocol.Transfer
{
    /// <summary>
    /// Default implementation of <see cref="ITransferElement"/>.
    /// </summary>
    public class TransferElement : ITransferElement
    {
        /// <summary>
        /// ID of the root node.
        /// </summary>
        public const ulong RootID = 0;
        /// <summary>
        /// Completed size of the element (in bytes).
        /// </summary>
        private ulong completedSize = 0;
        /// <summary>
        /// Parent of this <see cref="ITransferElement"/>, or null if this is the root element.
        /// </summary>
        private ITransferElement parent;
        /// <summary>
        /// Children of this <see cref="ITransferElement"/>. If this is not a folder, must be empty.
        /// </summary>
        private readonly List<ITransferElement> children;
        /// <summary>
        /// Group of auxiliary fields for this <see cref="ITransferElement"/>.
        /// </summary>
        private readonly IDictionary<string, byte[]> auxiliaryFields;

        /// <summary>
        /// Name of this node.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Total size of this element (in bytes). Not necessarily the size of this element, if it's a directory.
        /// </summary>
        public ulong Size { get; }

        /// <summary>
        /// Completed size of the element (in bytes).
        /// </summary>
        /// <exception cref="ArgumentException">The completed size can't be bigger than the total size.</exception>
        public ulong CompletedSize
        {
            get => completedSize;
            set
            {
                if (value > Size)
                    throw new ArgumentException("The completed size can't be bigger than the total size.");
                completedSize = value;
            }
        }

        /// <summary>
        /// ID of the element. No other element can have the same ID in the tree.
        /// </summary>
        public ulong ID { get; }

        /// <summary>
        /// ID of the parent of this element. If it's 0, it means that this is a direct child of the root element.
        /// </summary>
        public ulong ParentID { get; }

        /// <summary>
        /// Type of entity this element is.
        /// </summary>
        public ElementType Type { get; }

        /// <summary>
        /// Parent of this <see cref="ITransferElement"/>, or null if this is the root element.
        /// </summary>
        /// <exception cref="ArgumentException">ID of the parent must match the parentID of the TransferElement.</exception>
        public ITransferElement Parent
        {
            get => parent;
            set
            {
                if (value.ID != ParentID)
                    throw new ArgumentException("ID of the parent must match the parentID of the StructureElement");
                parent = value;
            }
        }

        /// <summary>
        /// Children of this <see cref="ITransferElement"/>.
        /// </summary>
        public IReadOnlyList<ITransferElement> Children => new ReadOnlyCollection<ITransferElement>(children);

        /// <summary>
        /// Group of auxiliary fields for this <see cref="ITransferElement"/>.
        /// </summary>
        public IReadOnlyDictionary<string, byte[]> AuxiliaryFields => new ReadOnlyDictionary<string, byte[]>(auxiliaryFields);

        /// <summary>
        /// Default constructor for the root element.
        /// </summary>
        public TransferElement()
        {
            Name = "root";
            ParentID = 0;
            ID = 0;
            Type = ElementType.Folder;
            // Size is set before CompletedSize because the CompletedSize setter checks against
            // Size.
            Size = 0;
            CompletedSize = 0;
            auxiliaryFields = new Dictionary<string, byte[]>();
            children = new List<ITransferElement>();
        }

        /// <summary>
        /// Default constructor for a <see cref="TransferElement"/> without auxiliary fields.
        /// </summary>
        /// <param name="Name">Name of the item. Can't be null.</param>
        /// <param name="ID">Unique identifier associated to the element in this structure. Can't be 0. </param>
        /// <param name="ParentID">Unique identifier of the parent in this structure. Can't be 0.</param>
        /// <param name="Size">Size of the file in bytes. Can't be negative.</param>
        /// <param name="CompletedSize">Size of the file in bytes that has already been transmitted. Can't be negative.</param>
        /// <param name="Type">Type of entity this item is.</param>
        /// <exception cref="ArgumentException">The ID can't be 0.</exception>
        public TransferElement(string Name, ulong ID, ulong ParentID, ulong Size, ulong CompletedSize, ElementType Type) :
            this(Name, ID, ParentID, Size, CompletedSize, Type, new Dictionary<string, byte[]>()) { }

        /// <summary>
        /// Default constructor for a <see cref="TransferElement"/> with auxiliary fields.
        /// </summary>
        /// <param name="Name">Name of the item. Can't be null.</param>
        /// <param name="ID">Unique identifier associated to the element in this structure. Can't be 0. </param>
        /// <param name="ParentID">Unique identifier of the parent in this structure. Can't be 0.</param>
        /// <param name="Size">Size of the file in bytes. Can't be negative.</param>
        /// <param name="CompletedSize">Size of the file in bytes that has already been transmitted. Can't be negative.</param>
        /// <param name="Type">Type of entity this item is.</param>
        /// <param name="AuxiliaryFields">Additional information about the item in form of a dictionary name -> content.</param>
        /// <exception cref="ArgumentException">The ID can't be 0.</exception>
        public TransferElement(string Name, ulong ID, ulong ParentID, ulong Size, ulong CompletedSize, ElementType Type, IDictionary<string, byte[]> AuxiliaryFields)
        {
            // Only ID is checked. 0 is reserved for the root, which the parameterless constructor
            // builds. A ParentID of 0 makes this a direct child of the root.
            if (ID == 0)
                throw new ArgumentException("ID can't be 0 for a non-root element.", nameof(ID));
            this.Name = Name;
            this.ParentID = ParentID;
            this.ID = ID;
            this.Size = Size;
            // Must follow the Size assignment. The setter compares against Size, which is still 0
            // before it, so any nonzero value would throw.
            this.CompletedSize = CompletedSize;
            this.Type = Type;
            // The caller's dictionary is stored, not copied, so later changes to it show in
            // AuxiliaryFields and GetBytes.
            auxiliaryFields = AuxiliaryFields;
            children = new List<ITransferElement>();
        }

        /// <summary>
        /// Parse a <see cref="TransferElement"/> from a byte array.
        /// </summary>
        /// <param name="Data">Data to parse.</param>
        /// <exception cref="ArgumentException">Invalid structure.</exception>
        public TransferElement(byte[] Data) : this(Data, 0) { }

        /// <summary>
        /// Parse a <see cref="TransferElement"/> from a byte array.
        /// </summary>
        /// <param name="Data">Data to parse.</param>
        /// <param name="StartingIndex">Position in the array in which the data begins.</param>
        /// <exception cref="ArgumentException">Invalid structure.</exception>
        public TransferElement(byte[] Data, int StartingIndex) : this(Data, ref StartingIndex) { }

        /// <summary>
        /// Parse a <see cref="TransferElement"/> from a byte array.
        /// </summary>
        /// <param name="Data">Data to parse.</param>
        /// <param name="StartingIndex">Position in the array in which the data begins. It will be updated to be the position
        /// after the parsed structure.</param>
        /// <exception cref="ArgumentException">Invalid structure.</exception>
        public TransferElement(byte[] Data, ref int StartingIndex)
        {
            try
            {
                // Layout, as written by GetBytes: ID, ParentID and Size as ulongs, one type byte,
                // then a ushort name length and the name. Auxiliary fields follow until a 0x00
                // byte.
                ID = EndianSafeBitConverter.GetULong(Data, ref StartingIndex);
                ParentID = EndianSafeBitConverter.GetULong(Data, ref StartingIndex);
                Size = EndianSafeBitConverter.GetULong(Data, ref StartingIndex);
                Type = ElementTypeHelper.GetElementType(Data[StartingIndex++]);
                ushort NameLength = EndianSafeBitConverter.GetUShort(Data, ref StartingIndex);
                // GetString takes no ref index, so StartingIndex is advanced by hand after the
                // check below.
                Name = EndianSafeBitConverter.GetString(Data, StartingIndex, NameLength);
                // A name with a separator, a volume separator, "." or ".." would reach other
                // levels once GetPath joins names with Path.Combine, so only single segments are
                // accepted.
                if (!IsSingleNameSegment(Name))
                    throw new FormatException("The name of the element must be a single path segment.");
                StartingIndex += NameLength;
                auxiliaryFields = new Dictionary<string, byte[]>();
                // Each field starts with a one-byte name length. A zero byte there ends the list,
                // so field names must encode to 1..255 bytes.
                while (Data[StartingIndex] != 0x00)
                {
                    // The name starts one byte after its length byte.
                    string FieldName = EndianSafeBitConverter.GetString(Data, StartingIndex + 1, Data[StartingIndex]);
                    // Skips the name, then the length byte itself. E.g. length 3 at index 40: the
                    // name is at 41..43 and the content length is read from 44.
                    StartingIndex += Data[StartingIndex];
                    ++StartingIndex;
                    ushort FieldContentLength = EndianSafeBitConverter.GetUShort(Data, ref StartingIndex);
                    byte[] Value = new byte[FieldContentLength];
                    Buffer.BlockCopy(Data, StartingIndex, Value, 0, Value.Length);
                    StartingIndex += FieldContentLength;
                    // A repeated field name makes Add throw, which the catch turns into
                    // ArgumentException.
                    auxiliaryFields.Add(FieldName, Value);
                }
                // Steps over the 0x00 terminator so StartingIndex points at the next element.
                ++StartingIndex;
                // Progress is not part of the serialized form, so every parsed element starts at
                // 0.
                CompletedSize = 0;
                children = new List<ITransferElement>();
            }
            catch (Exception ex)
            {
                // Truncated data also ends up here, through the index errors of the reads.
                // StartingIndex is by ref, so the caller sees it advanced to wherever parsing
                // stopped.
                throw new ArgumentException("The data couldn't be parsed into a StructureElement.", nameof(Data), ex);
            }
        }

        /// <summary>
        /// Check that a name refers to a single entry inside its parent folder.
        /// </summary>
        /// <param name="Value">Name to check.</param>
        /// <returns>True if the name has no separators and is not a relative reference.</returns>
        private static bool IsSingleNameSegment(string Value)
        {
            if (Value == null || Value == "." || Value == "..")
                return false;
            return Value.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar,
                Path.VolumeSeparatorChar }) < 0;
        }

        /// <summary>
        /// Add a new children to this structure.
        /// </summary>
        /// <param name="Child">One of the children of this item.</param>
        /// <exception cref="ArgumentException">This operation would create a loop in the tree.</exception>
        public virtual void AddChildren(ITransferElement Child)
        {
            // The child must already name this element as its parent. Parent is not set here.
            if (Child.ParentID != ID)
                throw new ArgumentException("ParentID of the child must match the ID of the StructureElement.", nameof(Child));
            // A child whose ID is already present is ignored, so repeated SetRelations calls don't
            // duplicate entries.
            if (children.All(x => x.ID != Child.ID))
                children.Add(Child);
        }

        /// <summary>
        /// Add an auxiliary field to this module.
        /// </summary>
        /// <param name="FieldName">Name of the field. It must match <see cref="KnownAuxiliaryFields"/> or be a
        /// known extension of the protocol.</param>
        /// <param name="Value">Value of the field.</param>
        public virtual void AddAuxiliaryField(string FieldName, byte[] Value) { auxiliaryFields.Add(FieldName, Value); }

        /// <summary>
        /// Get the bytes that represent this structure.
        /// </summary>
        /// <returns>The bytes.</returns>
        /// <exception cref="FormatException">Some property is too long.</exception>
        public virtual byte[] GetBytes()
        {
            List<byte> SerializationResult = new List<byte>();
            byte[] Buffer;
            SerializationResult.AddRange(EndianSafeBitConverter.GetBytes(ID));
            SerializationResult.AddRange(EndianSafeBitConverter.GetBytes(ParentID));
            SerializationResult.AddRange(EndianSafeBitConverter.GetBytes(Size));
            SerializationResult.Add(ElementTypeHelper.GetByte(Type));
            byte[] NameBuffer = EndianSafeBitConverter.GetBytes(Name);
            // The prefix counts encoded bytes, not characters, and must fit a ushort (at most
            // 65535).
            try { SerializationResult.AddRange(EndianSafeBitConverter.GetBytes(checked((ushort)NameBuffer.Length))); }
            catch (OverflowException e) { throw new FormatException("The length of the name is too big.", e); }
            SerializationResult.AddRange(NameBuffer);
            foreach (KeyValuePair<string, byte[]> AuxiliaryField in AuxiliaryFields)
            {
                Buffer = EndianSafeBitConverter.GetBytes(AuxiliaryField.Key);
                // A single length byte, so a field name may encode to at most 255 bytes.
                try { SerializationResult.Add(checked((byte)Buffer.Length)); }
                catch (OverflowException e) { throw new FormatException("The length of name of the auxiliary field \"" + AuxiliaryField.Key + "\" is too big.", e); }
                SerializationResult.AddRange(Buffer);
                // Field contents are limited to 65535 bytes.
                try { SerializationResult.AddRange(EndianSafeBitConverter.GetBytes(checked((ushort)AuxiliaryField.Value.Length))); }
                catch (OverflowException e) { throw new FormatException("The length of auxiliary field \"" + AuxiliaryField.Key + "\" is too big.", e); }
                SerializationResult.AddRange(AuxiliaryField.Value);
            }
            // Ends the auxiliary fields. E.g. a 4-byte name and no fields give 8+8+8+1+2+4+1 = 32
            // bytes.
            SerializationResult.Add(0x00);
            return SerializationResult.ToArray();
        }

        /// <summary>
        /// Get the bytes that represent this structure and the bytes that represent its children.
        /// </summary>
        /// <returns>The bytes.</returns>
        public virtual byte[] GetBytesRecursive() => GetBytesRecursive(true);

        /// <summary>
        /// Get the bytes that represent this structure and the bytes that represent its children.
        /// </summary>
        /// <param name="SkipRoot">True if the root folder bytes are not to be copied.</param>
        /// <returns>The bytes.</returns>
        public virtual byte[] GetBytesRecursive(bool SkipRoot)
        {
            // The root is left out by default because ParseAllElements creates its own root.
            // Output is elements in pre-order, so parents come before their children.
            byte[] IntermediateResult = (SkipRoot && ID == RootID) ? new byte[0] : GetBytes();
            foreach (ITransferElement Element in Children)
                IntermediateResult =
                    IntermediateResult.Concat(Element.GetBytesRecursive()).ToArray();
            return IntermediateResult;
        }

        /// <summary>
        /// Get the path up to this element using the hierarchy defined in the structure.
        /// </summary>
        /// <returns>The path.</returns>
        public virtual string GetPath()
        {
            // Direct children of the root end the recursion, so the root's name never appears in
            // the path.
            if (ParentID == RootID)
                return Name;
            // Deeper elements need Parent set first, e.g. by SetRelations.
            return Path.Combine(Parent.GetPath(), Name);
        }

        /// <summary>
        /// Parse a list of <see cref="TransferElement"/>s from a packet data.
        /// </summary>
        /// <param name="Data">Packet data.</param>
        /// <param name="StartingIndex">Index at which the list begins.</param>
        /// <param name="Count">Number of bytes of the list.</param>
        /// <returns>A dictionary of ID -> Element.</returns>
        public static IDictionary<ulong, ITransferElement> ParseAllElements(byte[] Data, int StartingIndex, int Count)
        {
            IDictionary<ulong, ITransferElement> Tree = new Dictionary<ulong, ITransferElement>();
            // The root is not in the data. It is added here with ID 0 so top-level elements have a
            // parent to attach to.
            TransferElement Root = new TransferElement();
            Tree.Add(Root.ID, Root);
            int End = StartingIndex + Count;
            // Parsing continues while an element begins before End. An element that runs past End
            // is still read whole.
            while (StartingIndex < End)
            {
                TransferElement Element = new TransferElement(Data, ref StartingIndex);
                // A repeated ID, including the 0 held by the root, makes Add throw
                // ArgumentException.
                Tree.Add(Element.ID, Element);
            }
            return Tree;
        }

        /// <summary>
        /// Add all the items to the parents and the parents to the items.
        /// </summary>
        /// <param name="Tree"></param>
        public static void SetRelations(IReadOnlyDictionary<ulong, ITransferElement> Tree)
        {
            foreach (KeyValuePair<ulong, ITransferElement> Entry in Tree)
            {
                // The root is skipped, as it has no parent.
                if (Entry.Value.ID != 0)
                {
                    // A ParentID missing from Tree throws KeyNotFoundException. AddChildren runs
                    // first, so its ID check fails before Parent is assigned.
                    Tree[Entry.Value.ParentID].AddChildren(Entry.Value);
                    Entry.Value.Parent = Tree[Entry.Value.ParentID];
                }
            }
        }
    }
}
