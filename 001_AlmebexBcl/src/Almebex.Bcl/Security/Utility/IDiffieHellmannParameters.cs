/*
 * Parameter set with P, G, Q, Strength and Certainty, exportable as XML or binary, comparable, and
 * validated with an optional certainty check.
 */
using Almebex.Bcl.Utility;
using System;

namespace Almebex.Bcl.Security.Utility
{
	public interface IDiffieHellmannParameters : IKeyExchangeParameters, IEquatable<IDiffieHellmannParameters>
	{
		byte[] P { get; }
		byte[] G { get; }
		byte[] Q { get; }
		uint Strength { get; }
		uint Certainty { get; }
		bool ValidateParameters(bool DoCheckCertainty);
	}
}
