using Almebex.Bcl.Protocol;
using Almebex.Cli.Common;
using System;
using System.Net;
using System.Net.Sockets;

namespace Almebex.Cli.Listening
{
    /// <summary>
    /// Settings that determine the way Almebex resolves command-line arguments in listening mode.
    /// </summary>
    public class ListenerSettings
    {
        /// <summary>
        /// The ip the listener will be listening to; <see langword="null"/> if every network interface should be used.
        /// </summary>
        public IPAddress Ip { get; }
        /// <summary>
        /// Listener target port.
        /// </summary>
        public int Port { get; }
        /// <summary>
        /// Set to <see langword="true"/> if UPnP port forwarding should be attempted.
        /// </summary>
        public bool IsUpnpEnabled { get; }
        /// <summary>
        /// The timeout of the Upnp port forwarding compilation.
        /// </summary>
        public int UpnpTimeout { get; }

        public Settings CommonSettings { get; }

        /// <summary>
        /// Initialises a new object from the settings based on the specified command-line arguments.
        /// </summary>
        /// <param name="Arguments">Command-line arguments.</param>
        /// <param name="BasePath">Almebex's base directory (if changed using command-line).</param>
        /// <exception cref="ArgumentException">
        /// The argument list is empty, or an exception is caught while parsing an argument that has to be followed by another one.
        /// </exception>
        /// <exception cref="NotSupportedException">Unexpected error in the parser.</exception>
        public ListenerSettings(string[] Arguments, string BasePath)
        {
            // An empty array is rejected before any parsing, so the loop below always has a first
            // argument to skip.
            if (Arguments.Length < 1)
            {
                throw new ArgumentException("There must be arguments.", nameof(Arguments));
            }

            // Start - non-listener lines
            CommonSettings = Settings.ParseSettings(Arguments, BasePath, false, false);

            // The UPnP timeout always comes from the common settings; no option in this loop
            // changes it.
            UpnpTimeout = CommonSettings.EndingTimeout;
            IsUpnpEnabled = false;
            Ip = null;
            Port = Constants.Port;

            // The loop starts at 1, so Arguments[0] is never read as an option. Options that take
            // a value read Arguments[++i], so the value is consumed and is not seen again as an
            // option. If the value is missing, the indexing throws.
            for (int i = 1; i < Arguments.Length; i++)
            {
                // ToLower makes option names case-insensitive. Unknown arguments fall to default
                // and are skipped, so options meant for the common settings pass through.
                switch (Arguments[i].ToLower())
                {
                    case "-i":
                    case "--ip":
                        Ip = IPAddress.Parse(Arguments[++i]);
                        break;
                    case "-p":
                    case "--port":
                        Port = int.Parse(Arguments[++i]);
                        break;
                    case "-u":
                    case "--upnp":
                        IsUpnpEnabled = true;
                        break;
                    case "-c":
                    case "--check-dh":
                        CommonSettings.Parameters = null;
                        // The switch is the last statement in the loop, so continue and break act
                        // the same here.
                        continue;
                    default:
                        continue;
                }
            }

            // The address is detected only when no --ip was given and UPnP is off.
            if (Ip == null && !IsUpnpEnabled)
            {
                // Find best IP automatically (hopefully).
                foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    // Only IPv4 addresses are taken, and each one overwrites the last, so the last
                    // IPv4 entry in the list wins.
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        Ip = address;
                    }
                }

                if (Ip == null)
                {
                    throw new ArgumentException("Could not automatically determine IP Address, and none was specified.");
                }
            }
        }
    }
}
