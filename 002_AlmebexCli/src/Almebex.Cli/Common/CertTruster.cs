/*
 * Asks the console user whether to trust the peer's certificate, showing its claimed name and
 * signature and blocking on a line of input read under the token given at construction.
 */
using Almebex.Bcl.Security.Certificate;
using Almebex.Cli.Utility;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Almebex.Cli.Common
{
    internal class CertTruster : ICertificateTruster
    {
        private CancellationToken Token;
        public CertTruster(CancellationToken Token)
        {
            this.Token = Token;
        }

        public Task<CertificateTrustResult> IsTrustedAsync(ICertificate Certificate)
        {
            ConsoleWriter.WriteLine($"The other side claims to be {Certificate.ClientName}, signature: {Certificate.Signature}");
            ConsoleWriter.Write("Do you wish to trust this certificate? [y / N] ");

            ConsoleReader.RequestInput();
            string answer = ConsoleReader.GetNextLine(Token);

            // Only "y" in any letter case trusts; any other answer, an empty line included, is
            // Untrusted.
            return Task.FromResult(string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase) ? CertificateTrustResult.Trusted : CertificateTrustResult.Untrusted);
        }
    }
}
