using System;
using System.IO;
using System.Linq;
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
		/// Marks cipher-text that carries its own initialisation vector and an authentication code;
		/// cipher-text without it was written under the key file's initialisation vector
		/// </summary>
		private const string AuthenticatedPrefix = "v2:";

		/// <summary>
		/// Size of the authentication code (in bytes)
		/// </summary>
		private const int MacSize = 32;

		/// <summary>
		/// Label from which the authentication key is derived from the encryption key
		/// </summary>
		private const string MacKeyLabel = "Sage.CloudID.OAuthClient authentication key";

		/// <summary>
		/// The key used in encryption/decryption
		/// </summary>
		private readonly SecureString _key;

		/// <summary>
		/// Initialisation vector used in decryption of cipher-text written without its own
		/// </summary>
		private readonly SecureString _iv;

		/// <summary>
		/// Provides related operations regarding the encryption key
		/// </summary>
		private readonly EncryptionKeyHelper _encryptionKeyHelper;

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
			// Create the encryption key helper
			_encryptionKeyHelper = new EncryptionKeyHelper();

			// Read (or generate) the key/iv pair from the key file
			_encryptionKeyHelper.ReadKeyFile(fileStreamContext, keyFilePath, entropy, out _key, out _iv);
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
			// Only the key is passed, so every write gets a fresh IV. The stored IV is used only
			// to read older prefix-less cipher-text.
			return Encrypt(data, _key);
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
				// The whole stream is read as UTF-8 text. Disposing the reader also disposes the
				// caller's stream.
				return Decrypt(reader.ReadToEnd(), _key, _iv);
			}
		}
		#endregion
		#region Private Methods
		/// <summary>
		/// Encrypt the plain-text data into cipher-text, under a fresh initialisation vector and
		/// followed by an authentication code
		/// </summary>
		/// <param name="plainText">The plain data to encrypt</param>
		/// <param name="key">The key to use in the encryption</param>
		/// <returns>The encrypted form of the plain-text data</returns>
		private string Encrypt(string plainText, SecureString key)
		{
			// Without an IV, a fresh one is generated
			using (RijndaelManaged rijndael = _encryptionKeyHelper.GetRijndaelManaged(key))
			{
				// Create an Encryptor from the Key and IV
				byte[] rawData = Encoding.UTF8.GetBytes(plainText);

				// The payload is a 16-byte IV, then cipher-text padded to a multiple of 16, then a
				// 32-byte HMAC. For example, 20 UTF-8 bytes pad to 32, giving 16+32+32 = 80 bytes,
				// which is 108 Base64 characters after "v2:".
				using (ICryptoTransform encryptor = rijndael.CreateEncryptor())
				{
					// The IV goes in front of the cipher-text, the authentication code of both behind it
					byte[] data = rijndael.IV.Concat(encryptor.TransformFinalBlock(rawData, 0, rawData.Length)).ToArray();

					// The authentication code covers the IV and the cipher-text, but not the
					// prefix.
					return AuthenticatedPrefix + Convert.ToBase64String(data.Concat(ComputeMac(rijndael.Key, data, data.Length)).ToArray());
				}
			}
		}

		/// <summary>
		/// Decrypt the specified cipher-text data
		/// </summary>
		/// <param name="cipherText">The encrypted data to decrypt</param>
		/// <param name="key">The key to use in the decryption</param>
		/// <param name="iv">The initialisation vector to use in the decryption of cipher-text without its own</param>
		/// <returns>The decrypted form of the cipher-text data</returns>
		/// <exception cref="CryptographicException">Thrown if the cipher-text fails its authentication check</exception>
		private string Decrypt(string cipherText, SecureString key, SecureString iv)
		{
			using (RijndaelManaged rijndael = _encryptionKeyHelper.GetRijndaelManaged(key, iv))
			{
				// Cipher-text without the prefix has no IV or authentication code of its own
				bool authenticated = cipherText.StartsWith(AuthenticatedPrefix, StringComparison.Ordinal);

				// Decode the cipher-text
				byte[] rawData = Convert.FromBase64String(authenticated ? cipherText.Substring(AuthenticatedPrefix.Length) : cipherText);
				// Prefix-less data is decrypted whole under the key file's IV, with no
				// authentication step.
				int offset = 0, length = rawData.Length;

				if (authenticated)
				{
					// Check the authentication code (comparing every byte), then take the IV from the front
					offset = rijndael.BlockSize / 8;
					// For example, 80 raw bytes leave 80 - 16 - 32 = 32 bytes of cipher-text
					// between the IV and the code.
					length = rawData.Length - offset - MacSize;

					// XOR of each byte pair, ORed together, is zero only if all 32 bytes match.
					// The loop never stops at the first difference, so timing does not reveal
					// where a mismatch lies.
					if (ComputeMac(rijndael.Key, rawData, offset + length).Select((b, i) => b ^ rawData[offset + length + i]).Aggregate(0, (x, y) => x | y) != 0)
					{
						throw new CryptographicException("The encrypted data failed its authentication check");
					}

					// The IV is set only after the check passes, and before CreateDecryptor, which
					// uses the IV current at that moment.
					rijndael.IV = rawData.Take(offset).ToArray();
				}

				//  Decipher that data with the Decryptor.
				using (ICryptoTransform decryptor = rijndael.CreateDecryptor())
				{
					// Wrong padding also throws CryptographicException, which ReadValue wraps in
					// OAuthStorageException.
					byte[] data = decryptor.TransformFinalBlock(rawData, offset, length);

					return Encoding.UTF8.GetString(data);
				}
			}
		}

		/// <summary>
		/// Compute the authentication code of the start of the data, with a key derived from the encryption key
		/// </summary>
		/// <param name="key">The encryption key</param>
		/// <param name="data">The data to authenticate</param>
		/// <param name="count">The number of bytes from the start of the data to authenticate</param>
		/// <returns>The authentication code</returns>
		private static byte[] ComputeMac(byte[] key, byte[] data, int count)
		{
			// The MAC key is HMAC-SHA256 of a fixed label under the encryption key. One stored key
			// thus yields a separate key for authentication.
			using (HMACSHA256 derivation = new HMACSHA256(key))
			using (HMACSHA256 hmac = new HMACSHA256(derivation.ComputeHash(Encoding.UTF8.GetBytes(MacKeyLabel))))
			{
				// Only the first count bytes are hashed, so Decrypt can leave the trailing code
				// out of its own check.
				return hmac.ComputeHash(data, 0, count);
			}
		}
		#endregion
	}
}
