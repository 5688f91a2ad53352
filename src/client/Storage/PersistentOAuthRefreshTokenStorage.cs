using Sage.CloudID.OAuthClient.Exceptions;
using Sage.CloudID.OAuthClient.Storage.Internal;
using System;

namespace Sage.CloudID.OAuthClient.Storage
{
	/// <summary>
	/// Persists OAuth refresh tokens to local file storage, or user's profile data. The data is encrypted.
	/// An optional storageLocation can be provided to override the default storage. The location can be
	/// a local folder, or UNC path to a network folder. If local folder, isolated storage is not used.
	/// Isolated storage is used to store the data, the location of which will depend on the underlying
	/// platform and type of account the application runs under.
	/// </summary>
	/// <remarks>
	/// Regarding Xamarin.Android applications, you need to call Application.Init (this); before using this class
	/// so as to initialise Xamarin's IsolatedStorageFile APIs.
	/// </remarks>
	public class PersistentOAuthRefreshTokenStorage : IOAuthRefreshTokenStorageOverride
	{
		/// <summary>
		/// Locking object
		/// </summary>
		private static readonly object _refreshTokenLock = new object();

		/// <summary>
		/// Parameter sanitiser instance to use
		/// </summary>
		private readonly IParameterSanitiser _parameterSanitiser;

		/// <summary>
		/// Gets the storage location ( should this deliberately be overriden)
		/// </summary>
		public string StorageLocation { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="PersistentOAuthRefreshTokenStorage"/> class.
		/// </summary>
		/// <param name="storageLocation">If a custom storage location is required.</param>
		/// <param name="parameterSanitiser">Parameter sanitiser.</param>
		public PersistentOAuthRefreshTokenStorage(
			string storageLocation = null,
			IParameterSanitiser parameterSanitiser = null
		)
		{
			// Null or blank selects isolated storage, because EncryptedFileStorage treats blank as
			// null.
			StorageLocation = storageLocation;
			// Sanitised values feed the storage key, so the same inputs must always sanitise the
			// same way or stored tokens will not be found.
			_parameterSanitiser = parameterSanitiser ?? new ParameterSanitiser();
		}

		/// <summary>
		/// Read the refresh token from storage
		/// </summary>
		/// <param name="clientID">Client ID the refresh token belongs to</param>
		/// <param name="scope">Refresh token scope</param>
		/// <param name="audience">Refresh token audience</param>
		/// <param name="storagePartition">The storage partition to restrict the retrieval to</param>
		/// <returns></returns>
		public Token Read(
			string clientID,
			string scope,
			string audience,
			string storagePartition = null
		)
		{
			// Generate the unique storage key based on the function parameters
			string storageKeyHash = GenerateStorageKeyHash(scope, audience, storagePartition);

			// Get the target storage location for refresh tokens
			string storageSubPath = GetRefreshTokenFileName(storageKeyHash);

			// The lock is static, so all instances in this process take turns. Other processes
			// sharing the folder are not covered by it.
			lock (_refreshTokenLock)
			{
				// Open the encrypted file storage
				using (IEncryptedFileStorage encryptedStorage = GetEncryptedFileStorage(clientID))
				{
					// Attempt to read the token
					Token token = encryptedStorage.ReadToken(storageSubPath);

					// In case the token can't be retrieved
					if (token == null)
					{
						// Return nothing
						return null;
					}

					// If the refresh token has expired
					if (token.Expiry.HasExpired)
					{
						// Delete it
						encryptedStorage.DeleteValue(storageSubPath);

						// Return nothing
						return null;
					}
					else
					{
						// Return the refresh token
						return token;
					}
				}
			}
		}

		/// <summary>
		/// Store the refresh token in storage
		/// </summary>
		/// <param name="refreshToken">Refresh token to store, or null to clear</param>
		/// <param name="clientID">Client ID the refresh token belongs to</param>
		/// <param name="scope">Refresh token scope</param>
		/// <param name="audience">Refresh token audience</param>
		/// <param name="storagePartition">The storage partition to store in</param>
		public void Store(
			Token refreshToken,
			string clientID,
			string scope,
			string audience,
			string storagePartition = null
		)
		{
			// Generate the unique storage key based on the function parameters
			string storageKeyHash = GenerateStorageKeyHash(scope, audience, storagePartition);

			// Get the target storage location for refresh tokens
			string storageSubPath = GetRefreshTokenFileName(storageKeyHash);

			// A null or already expired token clears the slot instead of being written.
			lock (_refreshTokenLock)
			{
				// Open the encrypted file storage
				using (IEncryptedFileStorage encryptedStorage = GetEncryptedFileStorage(clientID))
				{
					// If we have a refresh token to be stored
					if (refreshToken != null && !refreshToken.Expiry.HasExpired)
					{
						// Store the refresh token
						encryptedStorage.StoreValue(storageSubPath, refreshToken, true);
					}
					else
					{
						// Delete the refresh token
						encryptedStorage.DeleteValue(storageSubPath);
					}
				}
			}
		}

		/// <summary>
		/// Clear the refresh token from the storage for a specific partition
		/// </summary>
		/// <param name="clientID">Client ID the refresh token belongs to</param>
		/// <param name="scope">Refresh token scope</param>
		/// <param name="audience">Refresh token audience</param>
		/// <param name="storagePartition">The storage partition to clear in</param>
		public void Clear(
			string clientID,
			string scope,
			string audience,
			string storagePartition = null
		)
		{
			// Generate the unique storage key based on the function parameters
			string storageKeyHash = GenerateStorageKeyHash(scope, audience, storagePartition);

			// Get the target storage location for refresh tokens
			string storageSubPath = GetRefreshTokenFileName(storageKeyHash);

			// Only this scope, audience and partition slot is removed. The key file and other
			// tokens remain.
			lock (_refreshTokenLock)
			{
				// Open the encrypted file storage
				using (IEncryptedFileStorage encryptedStorage = GetEncryptedFileStorage(clientID))
				{
					// Delete the refresh token file
					encryptedStorage.DeleteValue(storageSubPath);
				}
			}
		}

		/// <summary>
		/// Clears all refresh tokensfor ALL partitions
		/// </summary>
		/// <param name="clientID">Client ID the refresh token belongs to</param>
		public void ClearAll(string clientID)
		{
			// Only ClearAll checks here. The other methods rely on the EncryptedFileStorage
			// constructor to reject a blank client ID.
			if (string.IsNullOrWhiteSpace(clientID))
			{
				throw new ArgumentNullException(nameof(clientID));
			}

			// DeleteAll removes the whole client root, including the key file, so the next access
			// generates a new key.
			lock (_refreshTokenLock)
			{
				// Open the encrypted file storage
				using (IEncryptedFileStorage encryptedStorage = GetEncryptedFileStorage(clientID))
				{
					// Delete all stored data for the client
					encryptedStorage.DeleteAll();
				}
			}
		}

		/// <summary>
		/// Generates a hashed reference key from the specifed parameters
		/// </summary>
		/// <param name="scope">Refresh token scope</param>
		/// <param name="audience">Refresh token audience</param>
		/// <param name="storagePartition">Uniquely generated storage key</param>
		protected internal virtual string GenerateStorageKeyHash(
				string scope,
				string audience,
				string storagePartition
		)
		{
			// Hashing keeps arbitrary scope and audience text out of file names. At most 12 Base32
			// characters of the hash are used.
			return GenerateStorageKey(scope, audience, storagePartition).GetSHA1(base32Encode: true, maximumHashCharacters: 12);
		}

		/// <summary>
		/// Generate unique key from provided data
		/// </summary>
		/// <param name="scope">Refresh token scope</param>
		/// <param name="audience">Refresh token audience</param>
		/// <param name="storagePartition">Optional storage partition to factor into key</param>
		protected internal virtual string GenerateStorageKey(
			string scope,
			string audience,
			string storagePartition
		)
		{
			// Apply parameter sanitisation
			scope = _parameterSanitiser.SanitiseScope(scope);
			// A null partition skips sanitising and concatenates as empty text. For example,
			// sanitised scope "s" and audience "a" give "s:a:".
			audience = _parameterSanitiser.SanitiseAudience(audience);

			// If there's a storage partition provided
			if (storagePartition != null)
			{
				// Apply parameter sanitisation
				storagePartition = _parameterSanitiser.SanitiseStoragePartition(storagePartition);
			}

			// Return the unique candidate key
			return scope + ":" + audience + ":" + storagePartition;
		}

		/// <summary>
		/// Opens an ecrypted file storage using the client id as the file context
		/// </summary>
		/// <param name="clientID">Client ID that will be used to determine the location (and encryption keys).</param>
		protected internal virtual IEncryptedFileStorage GetEncryptedFileStorage(string clientID)
		{
			// A new storage is built per call, so the key file is read or created on every
			// operation. The caller disposes it.
			return new EncryptedFileStorage(clientID, StorageLocation);
		}

		/// <summary>
		/// Gets the refresh token file path below the root of the storage
		/// </summary>
		/// <param name="storageKeyHash">Storage key hash to generate the filename for</param>
		protected internal virtual string GetRefreshTokenFileName(string storageKeyHash)
		{
			// For example, hash H gives "rt-H.oa.cid", a top-level name under the client root, so
			// writing it needs no subfolder.
			return string.Format(EncryptedFileStorage.RefreshTokenFileName, storageKeyHash);
		}
	}
}
