/*
 * Joins the encryptor and decryptor interfaces into one type.
 */
namespace Almebex.Bcl.Security.Symmetric
{
	public interface IEncryptorDecryptor : IEncryptor, IDecryptor
	{
	}
}
