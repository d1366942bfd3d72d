namespace Almebex.Bcl.Security.Utility
{
	/// <summary>
	/// Overwrites values before destroing all reference.
	/// </summary>
	public interface IClearable
	{
		/// <summary>
		/// Reports whether Clear has already overwritten the values.
		/// </summary>
		bool IsCleared { get; }
		void Clear();
	}
}
