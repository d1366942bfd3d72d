/*
 * Key exchange parameters that serialise to either an XElement or bytes.
 */
using System.Xml.Linq;

namespace Almebex.Bcl.Security.Utility
{
	public interface IKeyExchangeParameters
	{
		XElement GetXml();
		byte[] GetBinary();
	}
}
