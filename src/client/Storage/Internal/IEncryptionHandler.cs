namespace Sage.CloudID.OAuthClient.Storage.Internal
{
	/// <summary>
	/// Encrypts and decrypts data for the current user, with optional entropy
	/// </summary>
	public interface IEncryptionHandler
	{
		/// <summary>
		/// Encrypt the specified data with entropy for the current user
		/// </summary>
		/// <param name="data">The data to encrypt</param>
		/// <param name="entropy">Entropy to add to the encryption</param>
		byte[] Encrypt(byte[] data, byte[] entropy = null);

		/// <summary>
		/// Decrypt the specified data with entropy for the current user
		/// </summary>
		/// <param name="encryptedData">The data to decrypt</param>
		/// <param name="entropy">Entropy that was added to the encryption</param>
		byte[] Decrypt(byte[] encryptedData, byte[] entropy = null);
	}
}
