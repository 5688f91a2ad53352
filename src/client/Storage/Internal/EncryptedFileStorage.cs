using Sage.CloudID.OAuthClient.Exceptions;
using System;
using System.IO;
using System.Text;

namespace Sage.CloudID.OAuthClient.Storage.Internal
{
	/// <summary>
	/// Provides encrypted file storage interface. Isolated Storage is used to store data between sessions
	/// at a location determined by the underlying platform.
	/// </summary>
	/// <remarks>
	/// Regarding Xamarin.Android applications, you need to call Application.Init (this); before using this class
	/// so as to initialise Xamarin's IsolatedStorageFile APIs.
	/// </remarks>
	public class EncryptedFileStorage : IEncryptedFileStorage, IDisposable
	{
		/// <summary>
		/// Name of the encryption key file.
		/// </summary>
		private const string EncryptionKeyFileName = "ek.oa.cid";

		/// <summary>
		/// The format of the filename storing the refresh token
		/// </summary>
		public const string RefreshTokenFileName = "rt-{0}.oa.cid";

		/// <summary>
		/// The filename to store an instance ID to
		/// </summary>
		public const string InstanceIDFileName = "ii.oa.cid";

		/// <summary>
		/// File storage context
		/// </summary>
		private readonly FileStreamContext _fileStreamContext;

		/// <summary>
		/// Handles encryption/decryption of data
		/// </summary>
		private readonly EncryptionHelper _encryptionHelper;

		/// <summary>
		/// Initializes a new instance of the <see cref="EncryptedFileStorage"/> class for the specified client.
		/// </summary>
		/// <param name="clientID">Client ID used to determine the storage location and key entropy</param>
		/// <param name="storageLocation">Optional storage folder, or null to use isolated storage</param>
		public EncryptedFileStorage(string clientID, string storageLocation = null)
		{
			// Blank or whitespace client IDs are rejected as well as null. The ID names the
			// storage folder and is also the entropy for the key file.
			if (string.IsNullOrWhiteSpace(clientID))
			{
				throw new ArgumentNullException(nameof(clientID));
			}

			// A blank location is treated as no location at all, so storage falls back to isolated
			// storage instead of a folder named by whitespace.
			if (string.IsNullOrWhiteSpace(storageLocation))
			{
				storageLocation = null;
			}

			// Isolated storage is used exactly when no location is given. FileStreamContext
			// requires a base directory whenever isolated storage is off.
			_fileStreamContext = new FileStreamContext(clientID, storageLocation == null, storageLocation);
			// This reads the key file, or generates and writes one, so constructing this class
			// touches storage before any value is read.
			_encryptionHelper = new EncryptionHelper(_fileStreamContext, EncryptionKeyFileName, clientID);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EncryptedFileStorage"/> class with the provided dependencies.
		/// </summary>
		/// <param name="fileStreamContext">File storage context to use</param>
		/// <param name="encryptionHelper">Encryption helper to use</param>
		public EncryptedFileStorage(FileStreamContext fileStreamContext, EncryptionHelper encryptionHelper)
		{
			_fileStreamContext = fileStreamContext ?? throw new ArgumentNullException(nameof(fileStreamContext));
			_encryptionHelper = encryptionHelper ?? throw new ArgumentNullException(nameof(encryptionHelper));
		}

		#region Public Methods
		/// <summary>
		/// Dispose opened resources
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		#region Protected Internal Methods
		/// <summary>
		/// Dispose opened resources
		/// </summary>
		protected internal virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_encryptionHelper != null)
				{
					// The helper is disposed before the context. The helper used the context only
					// while it was being constructed.
					_encryptionHelper.Dispose();
				}

				if (_fileStreamContext != null)
				{
					_fileStreamContext.Dispose();
				}
			}
		}

		/// <summary>
		/// Read the specified key token from the storage
		/// </summary>
		/// <param name="key">The storage key to retrieve the data for</param>
		public virtual Token ReadToken(string key)
		{
			// For a missing file, ReadValue returns null and Deserialise maps that to null, so an
			// absent token reads as null rather than throwing.
			return SerialisableToken.Deserialise(ReadValue(key))?.ToToken();
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Read the specified key from the storage
		/// </summary>
		/// <param name="key">The key to read the value from</param>
		public virtual string ReadValue(string key)
		{
			if (string.IsNullOrWhiteSpace(key))
			{
				throw new ArgumentNullException(nameof(key));
			}

			// A file that is absent returns null without opening anything. Decryption and
			// authentication failures are wrapped below.
			try
			{
				// If the file doesn't exist
				if (!_fileStreamContext.FileExists(key))
				{
					// Return nothing
					return null;
				}

				using (FileStream stream = _fileStreamContext.OpenRead(key))
				{
					return _encryptionHelper.Decrypt(stream);
				}
			}
			catch (OAuthStorageException)
			{
				// OAuthStorageException, such as the insecure path check in FileStreamContext,
				// passes through unwrapped so it is never wrapped twice.
				throw;
			}
			catch (Exception exc)
			{
				throw new OAuthStorageException(exc);
			}
		}

		/// <summary>
		/// Store the specified token in the key specified
		/// </summary>
		/// <param name="key">Key to store token to</param>
		/// <param name="token">Token to store</param>
		/// <param name="overwrite">If true, existing keys will be overwritten if present</param>
		/// <exception cref="OAuthStorageException">Thrown if the underlying exception was a security related exception</exception>
		public virtual void StoreValue(
			string key,
			Token token,
			bool overwrite = true
		)
		{
			if (token == null)
			{
				throw new ArgumentNullException(nameof(token));
			}

			StoreValue(key, new SerialisableToken(token).Serialise(), overwrite);
		}

		/// <summary>
		/// Store the specified value in the key specified
		/// </summary>
		/// <param name="key">Key to store value to</param>
		/// <param name="value">Value to store</param>
		/// <param name="overwrite">If true, existing keys will be overwritten if present</param>
		/// <exception cref="OAuthStorageException">Thrown if the underlying exception was a security related exception</exception>
		public virtual void StoreValue(
			string key,
			string value,
			bool overwrite = true
		)
		{
			if (string.IsNullOrWhiteSpace(key))
			{
				throw new ArgumentNullException(nameof(key));
			}

			try
			{
				// Encryption happens before the file is opened, so a failure here leaves any
				// existing file untouched. Opening with overwrite truncates the file.
				byte[] data = Encoding.UTF8.GetBytes(_encryptionHelper.Encrypt(value));

				// With overwrite false, the new cipher-text is written after whatever the file
				// already holds.
				using (FileStream stream = _fileStreamContext.OpenWrite(key, overwrite))
				{
					stream.Write(data, 0, data.Length);
				}
			}
			catch (OAuthStorageException)
			{
				throw;
			}
			catch (Exception exc)
			{
				throw new OAuthStorageException(exc);
			}
		}

		/// <summary>
		/// Delete the specifed key from the store
		/// </summary>
		/// <param name="key">Key to store store</param>
		public virtual bool DeleteValue(string key)
		{
			if (string.IsNullOrWhiteSpace(key))
			{
				throw new ArgumentNullException(nameof(key));
			}

			try
			{
				// Check if the token file exists
				if (!_fileStreamContext.FileExists(key))
				{
					// A key that is already absent counts as deleted.
					return true;
				}

				// Delete the token file
				_fileStreamContext.Delete(key);

				return true;
			}
			catch
			{
				// Every failure, including a rejected path, is reported as false rather than
				// thrown.
				return false;
			}
		}

		/// <summary>
		/// Delete all stored data
		/// </summary>
		public virtual bool DeleteAll()
		{
			// Delete the entire tree
			try
			{
				// An empty path resolves to this client's hashed root, so this removes the key
				// file too. The next construction generates a new key.
				_fileStreamContext.DeleteTree(string.Empty);

				return true;
			}
			catch
			{
				return false;
			}
		}
		#endregion
	}
}
