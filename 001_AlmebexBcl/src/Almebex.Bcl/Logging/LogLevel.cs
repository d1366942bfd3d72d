/*
 * Two logging severity levels: Information is zero, Error is one.
 */
namespace Almebex.Bcl.Logging
{
	public enum LogLevel
	{
		Information = 0,
		Error = 1
	}
}
