/*
 * Holds stored objects such as certificates and keys: initialised from a password provider, it
 * decrypts entries, adds, removes and saves; IStorageExportable turns an object into the
 * StorageObject that Add accepts.
 */
using Almebex.Bcl.Security.KeyDerivation;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Almebex.Bcl.Security.Storage
{
	/// <summary>
	/// Class used to store certives and keys.
	/// </summary>
	public interface IStorageContainer : IClearable
	{
		/// <summary>
		/// The list is read-only to callers, so Add and Remove are the only changes offered here.
		/// </summary>
		IReadOnlyList<StorageObject> Entries { get; }

		Task InitializeAsync(IPasswordProvider PasswordProvider, CancellationToken Cancel);
		byte[] DecryptValue(StorageEntry Entry);
		StorageObject Add(StorageObject Object);
		bool Remove(StorageObject Object);
		Task SaveAsync();
	}

	public interface IStorageExportable
	{
		StorageObject Export();
	}
}
