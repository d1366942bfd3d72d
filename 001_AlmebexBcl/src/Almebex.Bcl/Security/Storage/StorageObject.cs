/*
 * Models a named node holding uniquely keyed entries and child nodes, all kept in read-only
 * collections. Its binary footprint encodes the node as a length-prefixed block containing its
 * name, the footprints of its children, then those of its entries. A third constructor merges new
 * entries and children into those of an existing object.
 */
namespace Almebex.Bcl.Security.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Almebex.Bcl.Utility;

    public class StorageObject
    {
        /// <summary>
        /// WARNING: No array copying, so make sure to not leak references.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// - The <paramref name="Name"/> was null or empty <br />
        /// -or- <br />
        /// - The <paramref name="Entries"/> has duplicate key values
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// - The <paramref name="Entries"/> was null
        /// </exception>
        public StorageObject(string Name, IEnumerable<StorageEntry> Entries)
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                throw new ArgumentException("The name can't be null or empty.", nameof(Name));
            }

            if (Entries is null)
            {
                throw new ArgumentNullException(nameof(Entries));
            }

            // Grouping by key finds repeats; for example, two entries with the key "x" form one
            // group of count 2 and are rejected.
            if (Entries.GroupBy(x => x.Key).Any(x => x.Count() > 1))
            {
                throw new ArgumentException("There were duplicate key values.", nameof(Entries));
            }

            this.Name = Name;
            // Entries are inserted into the dictionary in key order.
            this.Entries = new ReadOnlyDictionary<string, StorageEntry>(Entries.OrderBy(x => x.Key).ToDictionary(x => x.Key, y => y));
            this.Children = new ReadOnlyCollection<StorageObject>(new StorageObject[0]);
        }

        public StorageObject(string Name, IEnumerable<StorageEntry> Entries, IEnumerable<StorageObject> Children)
            : this(Name, Entries)
        {
            var child = Children?.ToList();
            if (child == null)
            {
                throw new ArgumentNullException(nameof(Children));
            }

            this.Children = new ReadOnlyCollection<StorageObject>(child);
        }

        public StorageObject(string Name, IEnumerable<StorageEntry> Entries, IEnumerable<StorageObject> Children, StorageObject Previous)
            : this(Name, new StorageEntry[0])
        {
            if (Children == null)
            {
                throw new ArgumentNullException(nameof(Children));
            }

            if (Previous == null)
            {
                throw new ArgumentNullException(nameof(Previous));
            }

            if (Entries == null)
            {
                throw new ArgumentNullException(nameof(Entries));
            }

            // New entries are combined with the previous ones; a key present in both makes
            // ToDictionary throw ArgumentException.
            this.Entries = new ReadOnlyDictionary<string, StorageEntry>(Entries.Concat(Previous.Entries.Values).ToDictionary(x => x.Key, x => x));
            // Children are concatenated as given, new ones first, then the previous object's.
            this.Children = new ReadOnlyCollection<StorageObject>(Children.Concat(Previous.Children).ToList());
        }

        public string Name { get; }

        public IReadOnlyDictionary<string, StorageEntry> Entries { get; }

        public IReadOnlyList<StorageObject> Children { get; }

        public byte[] GetBinaryFootprint()
        {
            byte[] name = EndianSafeBitConverter.GetBytes(this.Name);
            // Slot 0 is an empty placeholder that is replaced by the total length once all other
            // parts are known.
            var arrays = new List<byte[]>()
            {
                new byte[0],
                EndianSafeBitConverter.GetBytes((uint)name.Length),
                name,
            };

            try
            {
                foreach (var child in this.Children)
                {
                    arrays.Add(child.GetBinaryFootprint());
                }

                foreach (var entry in this.Entries.Values)
                {
                    arrays.Add(entry.GetBinaryFootprint());
                }

                // The sum is taken while slot 0 is still empty, so the prefix counts everything
                // after itself; a 3-byte name and no children or entries gives 4 + 3 = 7, and a
                // result of 11 bytes. The checked cast throws OverflowException if the total
                // exceeds uint.MaxValue.
                arrays[0] = EndianSafeBitConverter.GetBytes(checked((uint)arrays.Sum(x => (long)x.Length)));

                return arrays.Concatenate();
            }
            finally
            {
                // Destroys all the part arrays, including the children's and entries' footprints,
                // once they have been combined.
                foreach (var a in arrays)
                {
                    a.Destroy();
                }
            }
        }
    }
}
