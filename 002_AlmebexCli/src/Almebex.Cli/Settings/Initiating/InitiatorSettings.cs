using Almebex.Bcl.Communication.Cipher;
using Almebex.Bcl.Communication.FeatureNegotiation;
using Almebex.Bcl.Communication.KeyExchange;
using Almebex.Bcl.Communication.KeyNegotiation;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Bcl.Security.Authentication;
using Almebex.Cli.Common;
using Almebex.Cli.Utility;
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
        public bool IsTransferPasswordNeeded { get; }
        
        public Settings CommonSettings { get; }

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
                    ElementType.Directory));
                AddAllFromDir(path, Description, Streams, ref ID, parent);
            }
        }
    }
}
