/*
 * Builds the sender's settings from command-line arguments: the listener address and port from the
 * second argument, sender flags from the middle, and the path from the last. It then describes
 * that path as a transfer and opens a read stream for each file. Elements get sequential IDs from
 * 1, with 0 as the parent of top-level elements. The stream dictionary uses the same IDs, which is
 * how CliInitiator matches streams to elements. Common options come from Settings.ParseSettings.
 */
using Almebex.Bcl.Communication.Cipher;
using Almebex.Bcl.Communication.FeatureNegotiation;
using Almebex.Bcl.Communication.KeyExchange;
using Almebex.Bcl.Communication.KeyNegotiation;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Bcl.Security.Authentication;
using Almebex.Cli.Common;
using Almebex.Cli.Utility;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;

namespace Almebex.Cli.Initiating
{
    /// <summary>
    /// Settings that determine the way Almebex resolves command-line arguments in client mode.
    /// </summary>
    public class InitiatorSettings
    {
        /// <summary>
        /// Listener ip.
        /// </summary>
        public IPAddress Ip { get; }
        /// <summary>
        /// Listener port.
        /// </summary>
        public int Port { get; }
        /// <summary>
        /// Name of the single file to send.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Path to the directory with the data intended to be sent.
        /// </summary>
        public string Path { get; }
        /// <summary>
        /// Read only Streams that make it possible to read the data.
        /// </summary>
        public IDictionary<ulong, System.IO.Stream> Streams { get; }
        /// <summary>
        /// A description of the transfer.
        /// </summary>
        public ITransferDescription Description { get; }
        /// <summary>
        /// Set by -p or --password and passed on to Settings.ParseSettings.
        /// </summary>
        public bool IsTransferPasswordNeeded { get; }
        
        public Settings CommonSettings { get; }

        /// <summary>
        /// Initialises a new object from the settings based on the specified command-line arguments.
        /// </summary>
        /// <param name="Arguments">Command-line arguments: i "&lt;address&gt;[ &lt;port&gt;]" [arguments] &lt;path&gt;.</param>
        /// <param name="BasePath">Almebex's base directory.</param>
        /// <exception cref="ArgumentException">
        /// The address or the path is missing, or the path does not exist.
        /// </exception>
        public InitiatorSettings(string[] Arguments, string BasePath)
        {
            // Index 0 is the mode word, index 1 the address and the last argument the path, so
            // three arguments is the minimum.
            if (Arguments.Length < 3)
            {
                throw new ArgumentException("There must be an address and a path.", nameof(Arguments));
            }

            // The address argument holds a host and an optional port separated by spaces, e.g.
            // "host 4000" gives port 4000. A host that is not an IP literal resolves to the first
            // address DNS returns.
            string[] Address = Arguments[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Ip = IPAddress.TryParse(Address[0], out IPAddress Parsed) ? Parsed : Dns.GetHostAddresses(Address[0])[0];
            Port = Address.Length > 1 ? int.Parse(Address[1]) : Constants.Port;

            string TransferName = null;
            bool IsRoot = false;
            // Options sit between the address and the path, so the last argument is never read as
            // one. Options that take a value skip it with i++, and the -l, -w and -b values are
            // only skipped here.
            for (int i = 2; i < Arguments.Length - 1; i++)
            {
                switch (Arguments[i].ToLower())
                {
                    case "-n":
                    case "--name":
                        TransferName = Arguments[++i];
                        break;
                    case "-r":
                    case "--root":
                        IsRoot = true;
                        break;
                    case "-p":
                    case "--password":
                        IsTransferPasswordNeeded = true;
                        break;
                    case "-l":
                    case "--limit":
                    case "-w":
                    case "--whitelist":
                    case "-b":
                    case "--blacklist":
                        i++;
                        break;
                }
            }

            // The trailing separator is trimmed so GetFileName returns the last folder name rather
            // than an empty string.
            Path = System.IO.Path.GetFullPath(Arguments[Arguments.Length - 1]).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            if (!System.IO.File.Exists(Path) && !System.IO.Directory.Exists(Path))
            {
                throw new ArgumentException("The path \"" + Arguments[Arguments.Length - 1] + "\" does not exist.", nameof(Arguments));
            }

            CommonSettings = Settings.ParseSettings(Arguments, BasePath, true, IsTransferPasswordNeeded);

            Name = TransferName ?? System.IO.Path.GetFileName(Path);
            TransferDescription Description = new TransferDescription(Name);
            Dictionary<ulong, System.IO.Stream> Streams = new Dictionary<ulong, System.IO.Stream>();
            // IDs start at 1, leaving 0 as the parent ID of top-level elements.
            ulong ID = 1;
            if (System.IO.File.Exists(Path))
            {
                // A single file becomes one element with ID 1, its length as size and nothing
                // completed.
                Description.AddElement(new TransferElement(System.IO.Path.GetFileName(Path), ID, 0, (ulong)new System.IO.FileInfo(Path).Length, 0, ElementType.File));
                Streams.Add(ID, System.IO.File.Open(Path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read));
            }
            else if (IsRoot)
            {
                // With --root, the directory's contents go directly to the top level instead of
                // under a folder element named after it.
                AddAllFromDir(Path, Description, Streams, ref ID, 0);
            }
            else
            {
                // Example: folder docs holding a.txt and sub/b.txt gives docs=1, a.txt=2 with
                // parent 1, sub=3 with parent 1, and b.txt=4 with parent 3.
                ulong Folder = ID++;
                Description.AddElement(new TransferElement(System.IO.Path.GetFileName(Path), Folder, 0, 0, 0, ElementType.Folder));
                AddAllFromDir(Path, Description, Streams, ref ID, Folder);
            }

            this.Description = Description;
            this.Streams = Streams;
        }

        /// <summary>
        /// Depth-first: a directory's files get IDs before its subdirectories, and each
        /// subdirectory takes the next ID before its contents. ID is passed by ref, so numbering
        /// continues across the recursion.
        /// </summary>
        protected void AddAllFromDir(string Path, TransferDescription Description, Dictionary<ulong, System.IO.Stream> Streams, ref ulong ID, ulong ParentID)
        {
            // Add all local files.
            foreach (string path in System.IO.Directory.EnumerateFiles(Path))
            {
                Description.AddElement(new TransferElement(
                    System.IO.Path.GetFileName(path),
                    ID,
                    ParentID,
                    (ulong)new System.IO.FileInfo(path).Length,
                    0,
                    ElementType.File));
                // The stream is opened read-only with read sharing and stored under the same ID as
                // its element.
                Streams.Add(ID, System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read));
                ID++;
            }

            // Add all subdirectories.
            foreach (string path in System.IO.Directory.EnumerateDirectories(Path))
            {
                ulong parent = ID++;
                Description.AddElement(new TransferElement(
                    System.IO.Path.GetFileName(path),
                    parent,
                    ParentID,
                    0,
                    0,
                    ElementType.Folder));
                AddAllFromDir(path, Description, Streams, ref ID, parent);
            }
        }
    }
}
