using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Sage.CloudID.OAuthClient.Storage.Internal
{
	/// <summary>
	/// Provides encryption/decryption helper methods
	/// </summary>
	public class EncryptionHelper : IDisposable
	{
		/// <summary>
		/// The key used in encryption/decryption
		/// </summary>
		private readonly SecureString _key;

		/// <summary>
		/// Initialisation vector used in encryption/decryption
		/// </summary>
		private readonly SecureString _iv;

		/// <summary>
		/// Provides related operations regarding the encryption key
		/// </summary>
		private readonly EncryptionKeyHelper _encryptionKeyHandler;

		/// <summary>
		/// Initializes a new instance of the <see cref="EncryptionHelper"/> class
		/// </summary>
		/// <param name="fileStreamContext">File context to manage operations in</param>
		/// <param name="keyFilePath">Key file to load encryption key/iv from</param>
		/// <param name="entropy">Additional entropy for the encryption key/iv. Without this value, the key file cannot be decrypted.</param>
		public EncryptionHelper(
			FileStreamContext fileStreamContext,
			string keyFilePath,
			string entropy
		)
		{
			// Create the encryption key handler
			_encryptionKeyHandler = new EncryptionKeyHelper();

			// Read (or generate) the key/iv pair from the key file
			_encryptionKeyHandler.ReadKeyFile(fileStreamContext, keyFilePath, entropy, out _key, out _iv);
		}

		#region Public Methods
		/// <summary>
		/// Dispose resources
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
		#region Protected Internal Methods
		/// <summary>
		/// Dispose resources
		/// </summary>
		protected internal virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Destroy key in memory
				if (_key != null)
				{
					_key.Dispose();
				}

				// Destroy IV in memory
				if (_iv != null)
				{
					_iv.Dispose();
				}
			}
		}

		/// <summary>
		/// Encrypt the specifed plain text data
		/// </summary>
		/// <param name="data">The data to encrypt</param>
		/// <returns>The cipher-text form of the specified data</returns>
		public virtual string Encrypt(string data)
		{
			return Encrypt(data, _key, _iv);
		}

		/// <summary>
		/// Decrypt the specifed stream
		/// </summary>
		/// <param name="stream">The stream to read encrypted data from</param>
		/// <returns>Decrypted data</returns>
		public virtual string Decrypt(Stream stream)
		{
			using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
			{
				return Decrypt(reader.ReadToEnd(), _key, _iv);
			}
		}
		#endregion
		#region Private Methods
		/// <summary>
		/// Encrypt the plain-text data into cipher-text
		/// </summary>
		/// <param name="plainText">The plain data to encrypt</param>
		/// <param name="key">The key to use in the encryption</param>
		/// <param name="iv">The initialisation vector to use in the encryption</param>
		/// <returns>The encrypted form of the plain-text data</returns>
		private string Encrypt(string plainText, SecureString key, SecureString iv)
		{
			using (RijndaelManaged rijndael = _encryptionKeyHandler.GetRijndaelManaged(key, iv))
			{
				// Create an Encryptor from the Key and IV
				byte[] rawData = Encoding.UTF8.GetBytes(plainText);

				using (ICryptoTransform encryptor = rijndael.CreateEncryptor())
				{
					return Convert.ToBase64String(encryptor.TransformFinalBlock(rawData, 0, rawData.Length));
				}
			}
		}

		/// <summary>
		/// Decrypt the specified cipher-text data
		/// </summary>
		/// <param name="cipherText">The encrypted data to decrypt</param>
		/// <param name="key">The key to use in the decryption</param>
		/// <param name="iv">The initialisation vector to use in the decryption</param>
		/// <returns>The decrypted form of the cipher-text data</returns>
		private string Decrypt(string cipherText, SecureString key, SecureString iv)
		{
			using (RijndaelManaged rijndael = _encryptionKeyHandler.GetRijndaelManaged(key, iv))
			{
				// Decode the cipher-text
				byte[] rawData = Convert.FromBase64String(cipherText);

				//  Decipher that data with the Decryptor.
				using (ICryptoTransform decryptor = rijndael.CreateDecryptor())
				{
					byte[] data = decryptor.TransformFinalBlock(rawData, 0, rawData.Length);

					return Encoding.UTF8.GetString(data);
				}
			}
		}
		#endregion
	}
}
