using System.Security.Cryptography;

namespace Sage.CloudID.OAuthClient.Storage.Internal
{
	/// <summary>
	/// Default implementation of the <see cref="IEncryptionHandler"/> interface. This performs the
	/// encryption/decryption of the specified data with the platform data protection API for the
	/// current user, providing entropy for the key.
	/// </summary>
	public class EncryptionHandler : IEncryptionHandler
	{
		/// <summary>
		/// Encrypt the specified data with entropy for the current user
		/// </summary>
		/// <param name="data">The data to encrypt</param>
		/// <param name="entropy">Entropy to add to the encryption</param>
		public byte[] Encrypt(byte[] data, byte[] entropy = null)
		{
			// CurrentUser scope ties the output to the current user account. Unprotecting it needs
			// that same user and the same entropy bytes.
			return ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
		}

		/// <summary>
		/// Decrypt the specified data with entropy for the current user
		/// </summary>
		/// <param name="encryptedData">The data to decrypt</param>
		/// <param name="entropy">Entropy that was added to the encryption</param>
		public byte[] Decrypt(byte[] encryptedData, byte[] entropy = null)
		{
			// The entropy must equal the bytes given to Encrypt, or Unprotect throws
			// CryptographicException.
			return ProtectedData.Unprotect(encryptedData, entropy, DataProtectionScope.CurrentUser);
		}
	}
}
