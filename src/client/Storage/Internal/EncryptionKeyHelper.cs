using Sage.CloudID.OAuthClient.Exceptions;
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Sage.CloudID.OAuthClient.Storage.Internal
{
	/// <summary>
	/// Provides helper methods for handling encrypted key files
	/// </summary>
	public class EncryptionKeyHelper
	{
		/// <summary>
		/// Block size used by the encryption provider (in bits)
		/// </summary>
		public const int BlockSize = 128;

		/// <summary>
		/// Key size used by the encryption provider (in bits)
		/// </summary>
		public const int KeySize = 256;

		/// <summary>
		/// Specifies the cipher mode used during encryption/decryption
		/// </summary>
		public static readonly CipherMode CipherMode = CipherMode.CBC;

		/// <summary>
		/// Specifies the padding mode used during encryption/decryption
		/// </summary>
		public static readonly PaddingMode PaddingMode = PaddingMode.PKCS7;

		/// <summary>
		/// The key data node
		/// </summary>
		private const string KeyDataNode = "KeyData";

		/// <summary>
		/// The encryption key node
		/// </summary>
		private const string KeyNode = "Key";

		/// <summary>
		/// The initilisation vector key node
		/// </summary>
		private const string IVNode = "IV";

		/// <summary>
		/// The encryption handler instance
		/// </summary>
		private readonly IEncryptionHandler _encryptionHandler;

		/// <summary>
		/// Initializes a new instance of the <see cref="EncryptionKeyHelper"/> class.
		/// </summary>
		/// <param name="encryptionHelper">Encryption handling instance to use, or null to default</param>
		public EncryptionKeyHelper(IEncryptionHandler encryptionHelper = null)
		{
			// Without an argument, the key file is protected through the platform data protection
			// API. Another handler can replace it.
			_encryptionHandler = encryptionHelper ?? new EncryptionHandler();
		}

		/// <summary>
		/// Read the provided file path, decrypting it with the specified entropy and return the 
		/// key/iv data from it.
		/// </summary>
		/// <param name="fileStreamContext">File storage context to use to open file</param>
		/// <param name="keyFilePath">Key file path to read from</param>
		/// <param name="entropy">The entropy to provide when decrypting the key file data</param>
		/// <param name="key">The encryption key</param>
		/// <param name="iv">The initialisation vector</param>
		public void ReadKeyFile(
			FileStreamContext fileStreamContext,
			string keyFilePath,
			string entropy,
			out SecureString key,
			out SecureString iv
		)
		{
			// Null checks
			if (fileStreamContext == null)
			{
				throw new ArgumentNullException(nameof(fileStreamContext));
			}

			// The key file path is resolved under the client root, so it must be a relative name.
			if (string.IsNullOrWhiteSpace(keyFilePath))
			{
				throw new ArgumentNullException(nameof(keyFilePath));
			}

			// The entropy must be non-blank. The same value is needed to unprotect the key file
			// later; EncryptedFileStorage passes the client ID.
			if (string.IsNullOrWhiteSpace(entropy))
			{
				throw new ArgumentNullException(nameof(entropy));
			}

			// Read the key data from the key file - this will decrypted the file in place
			XmlNode keyDataNode = GetKeyDataNode(fileStreamContext, keyFilePath, entropy);

			// Safely read the encryption key / iv from the key data document node.
			key = SecureReadDocumentNodeValue(keyDataNode, KeyNode);
			// Both nodes hold Base64 text, as written by GenerateKeyFileDocument.
			iv = SecureReadDocumentNodeValue(keyDataNode, IVNode);
		}

		/// <summary>
		/// Get the configured rijndael instance
		/// </summary>
		/// <param name="key">The encryption key, null to generate a new key</param>
		/// <param name="iv">The initialisation vector, null to generate a new key</param>
		public RijndaelManaged GetRijndaelManaged(SecureString key = null, SecureString iv = null)
		{
			// Generate base algorithm
			RijndaelManaged rijndael = new RijndaelManaged()
			{
				BlockSize = BlockSize,
				KeySize = KeySize,
				Mode = CipherMode,
				Padding = PaddingMode
			};

			// Check if we're using an existing key
			if (key == null)
			{
				// Generate a new encryption key
				rijndael.GenerateKey();
			}
			else
			{
				// Provide the key from the secure string
				rijndael.Key = Convert.FromBase64String(key.FromSecureString());
			}

			// Check if we're using an existing iv
			if (iv == null)
			{
				// Generate a new iv
				rijndael.GenerateIV();
			}
			else
			{
				// Provide the IV from the secure string
				rijndael.IV = Convert.FromBase64String(iv.FromSecureString());
			}

			//  Create an Encryptor from the Key and IV.
			return rijndael;
		}
		#region Private Methods
		/// <summary>
		/// Get the key data node from the input key file, decrypting the file in the process
		/// </summary>
		/// <param name="fileStreamContext">File context to use</param>
		/// <param name="keyFilePath">File path to read the key data from</param>
		/// <param name="entropy">Key/IV entropy (to decrypt the data)</param>
		private XmlNode GetKeyDataNode(FileStreamContext fileStreamContext, string keyFilePath, string entropy)
		{
			// Load (and decrypt) the key file
			XmlDocument xmlDocument = LoadAndDecrypt(fileStreamContext, keyFilePath, entropy);

			// Return the key data (value) node
			return xmlDocument[KeyDataNode];
		}

		/// <summary>
		/// Load and decrypt the provided key file at the specified path. If the key file doesn't exist,
		/// it will be created.
		/// </summary>
		/// <param name="fileStreamContext">File stream context to use to load the key file from</param>
		/// <param name="keyFilePath">The path of the key file under the file stream context</param>
		/// <param name="entropy">Entropy to use in decrypting the key file</param>
		/// <returns>The XmlDocument instance containing the key file decrypted data</returns>
		private XmlDocument LoadAndDecrypt(FileStreamContext fileStreamContext, string keyFilePath, string entropy)
		{
			// Any failure to read, unprotect or parse an existing key file falls through to
			// generating a new key, which then overwrites that file. Values written under the old
			// key then fail to decrypt and surface as storage exceptions on read.
			try
			{
				if (fileStreamContext.FileExists(keyFilePath))
				{
					return LoadXml(fileStreamContext, keyFilePath, entropy);
				}
			}
			catch (Exception)
			{
			}

			// A fresh key and IV are generated both when the file is absent and when it could not
			// be loaded.
			XmlDocument keyFileContents = GenerateKeyFileDocument();

			// Save the file, re-encrypting it
			EncryptAndSave(fileStreamContext, keyFilePath, entropy, keyFileContents);

			return keyFileContents;
		}

		/// <summary>
		/// Load and decrypt the key file's data from the provided file path
		/// </summary>
		/// <param name="fileStreamContext">File stream context to use to load the key file from</param>
		/// <param name="keyFilePath">The path of the key file under the file stream context</param>
		/// <param name="entropy">Entropy to use in decrypting the key file</param>
		/// <returns>The XmlDocument instance containing the key file decrypted data</returns>
		private XmlDocument LoadXml(FileStreamContext fileStreamContext, string keyFilePath, string entropy)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (System.IO.FileStream fileStream = fileStreamContext.OpenRead(keyFilePath))
				{
					// The file is copied in 1 KB chunks. A short final read writes only the
					// dataRead bytes actually returned.
					byte[] data = new byte[1024];
					int dataRead = 0;

					while ((dataRead = fileStream.Read(data, 0, data.Length)) > 0)
					{
						memoryStream.Write(data, 0, dataRead);
					}
				}

				XmlDocument xmlDocument = new XmlDocument();

				// The file holds protected bytes of UTF-8 XML. The entropy is encoded as UTF-8
				// here, exactly as in EncryptAndSave.
				xmlDocument.LoadXml(
					Encoding.UTF8.GetString(
						_encryptionHandler.Decrypt(
							memoryStream.ToArray(),
							Encoding.UTF8.GetBytes(entropy)
						)
					)
				);

				return xmlDocument;
			}
		}

		/// <summary>
		/// Generate a new key file document with a fresh key and initialisation vector
		/// </summary>
		private XmlDocument GenerateKeyFileDocument()
		{
			// Generate key / iv
			GenerateKeyAndIV(out byte[] key, out byte[] iv);

			// Create XML document to store key/iv
			XmlDocument xmlDocument = new XmlDocument();

			// Create key element
			XmlNode keyNode = xmlDocument.CreateElement(KeyNode);
			// The key is 32 bytes (KeySize 256), which is 44 Base64 characters. The IV is 16
			// bytes, which is 24 characters.
			keyNode.InnerText = Convert.ToBase64String(key);

			// Create IV element
			XmlNode ivNode = xmlDocument.CreateElement(IVNode);
			ivNode.InnerText = Convert.ToBase64String(iv);

			// Create key data node
			XmlNode keyDataNode = xmlDocument.CreateElement(KeyDataNode);
			keyDataNode.AppendChild(keyNode);
			keyDataNode.AppendChild(ivNode);

			// KeyData becomes the document element, which GetKeyDataNode looks up by name.
			xmlDocument.AppendChild(keyDataNode);

			return xmlDocument;
		}

		/// <summary>
		/// Gnenerate a new key / iv pair in byte[] form
		/// </summary>
		/// <param name="key">Generated key</param>
		/// <param name="iv">Generated IV</param>
		private void GenerateKeyAndIV(out byte[] key, out byte[] iv)
		{
			// Create the algorithm instance
			using (RijndaelManaged rijndael = GetRijndaelManaged())
			{
				// Both values are read before the algorithm instance is disposed.
				key = rijndael.Key;
				iv = rijndael.IV;
			}
		}

		/// <summary>
		/// Encrypt the data document with the specifed entropy and store it in the 
		/// specified file
		/// </summary>
		/// <param name="fileStreamContext">Stream file context to use</param>
		/// <param name="keyFilePath">Key file path to write to</param>
		/// <param name="entropy">Entropy to encrypt the data with</param>
		/// <param name="keyDocument">Key file document data to encrypt + save</param>
		private void EncryptAndSave(FileStreamContext fileStreamContext, string keyFilePath, string entropy, XmlDocument keyDocument)
		{
			// Overwrite replaces any previous key file, including one that could not be loaded.
			using (System.IO.FileStream fileStream = fileStreamContext.OpenWrite(keyFilePath, overwrite: true))
			{
				// Encrypt the key file data
				byte[] encryptedKeyFileData = _encryptionHandler.Encrypt(
					Encoding.UTF8.GetBytes(keyDocument.OuterXml),
					Encoding.UTF8.GetBytes(entropy)
				);

				// Write encrypted data to file
				fileStream.Write(encryptedKeyFileData, 0, encryptedKeyFileData.Length);
			}
		}

		/// <summary>
		/// Securely read the value from the document node specified
		/// </summary>
		/// <param name="keyDataNode">The key data node</param>
		/// <param name="nodeName">The name of the node to retrieve the value from</param>
		/// <returns></returns>
		private static SecureString SecureReadDocumentNodeValue(XmlNode keyDataNode, string nodeName)
		{
			// Get the value from the key
			string value = keyDataNode[nodeName].InnerText;

			// Convert the value into a secure string and store it
			return value.ToSecureString();
		}
		#endregion
	}
}
