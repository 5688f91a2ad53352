using Sage.CloudID.OAuthClient.Exceptions;
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;

namespace Sage.CloudID.OAuthClient.Storage.Internal
{
	/// <summary>
	/// Provides file storage context for IO operations, either on local storage,
	/// or isolated storage (depending on requirements). An optional base directory can
	/// be specified to set a common root for all file operations. Note that this cannot
	/// be provided when using isolated storage.
	/// </summary>
	/// <remarks>
	/// Regarding Xamarin.Android applications, you need to call Application.Init (this); before using this class
	/// so as to initialise Xamarin's IsolatedStorageFile APIs.
	/// </remarks>
	public class FileStreamContext : IDisposable
	{
		/// <summary>
		/// The definition of the default iso file
		/// </summary>
		private const IsolatedStorageScope DefaultIsolatedStorageScope =
			IsolatedStorageScope.Assembly | IsolatedStorageScope.Domain | IsolatedStorageScope.User;

		/// <summary>
		/// True if isolated storage is used, false if the standard file IO API is used
		/// </summary>
		private readonly bool _useIsolatedStorage;

		/// <summary>
		/// Gets a hash of the client's identifier
		/// </summary>
		private readonly string _clientHash;

		/// <summary>
		/// Isolated storage file
		/// </summary>
		private readonly IsolatedStorageFile _isolatedStorageFile;

		/// <summary>
		/// Gets the fully qualified root location (underneath the client ID's hash)
		/// </summary>
		public string BaseDirectory { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="FileStreamContext"/> class.
		/// </summary>
		/// <param name="clientID">Client ID to use as the basis of the root location (if this parameter is provided)</param>
		/// <param name="useIsolatedStorage">True if we should use isolated storage, false if we should use standard file IO API</param>
		/// <param name="baseDirectory">The base directory to use</param>
		public FileStreamContext(
			string clientID,
			bool useIsolatedStorage = true,
			string baseDirectory = null
		)
		{
			// The client ID is hashed into the root folder name, so a blank ID is rejected.
			if (string.IsNullOrWhiteSpace(clientID))
			{
				throw new ArgumentNullException(nameof(clientID));
			}

			// Only file-system mode needs a directory. In isolated mode, a directory that is given
			// still prefixes paths inside the store.
			if (!useIsolatedStorage && string.IsNullOrWhiteSpace(baseDirectory))
			{
				throw new ArgumentNullException(nameof(baseDirectory));
			}

			_useIsolatedStorage = useIsolatedStorage;
			// Store the base directory internally
			BaseDirectory = baseDirectory ?? string.Empty;

			// Append a directory separator if need be
			if (BaseDirectory.Length > 0 && !BaseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase))
			{
				// This guarantees a trailing separator, so the hash is joined as a subfolder. For
				// example, base "C:\data" becomes "C:\data\<12-char hash>\".
				BaseDirectory += Path.DirectorySeparatorChar.ToString();
			}

			// Resolve the client's hash
			_clientHash = clientID.GetSHA1(base32Encode: true, maximumHashCharacters: 12);

			// Set the internal root location
			BaseDirectory = Path.Combine(BaseDirectory, _clientHash + Path.DirectorySeparatorChar.ToString());

			// Prepare the isolated storage file
			if (useIsolatedStorage)
			{
				// Get the default isolated file
				_isolatedStorageFile = IsolatedStorageFile.GetStore(DefaultIsolatedStorageScope, null, null);
			}

			// Create the default directory
			if (!DirectoryExists(string.Empty))
			{
				// Every instance ensures its client root exists, so constructing one can create
				// folders.
				CreateDirectory(string.Empty);
			}
		}

		#region Public Methods
		/// <summary>
		/// Dispose all opened resources
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		#region Protected Internal Methods
		/// <summary>
		/// Dispose all opened resources
		/// </summary>
		protected internal virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_isolatedStorageFile != null)
				{
					// Only isolated mode opens a store that needs releasing.
					_isolatedStorageFile.Dispose();
				}
			}
		}

		/// <summary>
		/// Open the specified file underneath the internal root for read
		/// </summary>
		/// <param name="path">The path of the file to read (relative to the internal root)</param>
		public virtual System.IO.FileStream OpenRead(string path)
		{
			// Resolve the specifed path
			string target = ResolveTarget(path);

			// Check if we're using isolated storage
			if (!_useIsolatedStorage)
			{
				// Open the file for reading through the file streaming API
				return new FileStream(target, FileMode.Open, FileAccess.Read);
			}

			// Return an IsolatedStorageFileStream
			return new IsolatedStorageFileStream(target, FileMode.Open, FileAccess.Read, _isolatedStorageFile);
		}

		/// <summary>
		/// Open the specified file underneath the internal root for write
		/// </summary>
		/// <param name="path">The path of the file to write (relative to the internal root)</param>
		/// <param name="overwrite">If true, existing files will be overwritten, otherwise appended</param>
		public virtual System.IO.FileStream OpenWrite(string path, bool overwrite = true)
		{
			// Resolve the path of the file's parent folder
			string folder = Path.GetDirectoryName(path);

			// Ensure the parent directory exists before writing
			if (!DirectoryExists(folder))
			{
				// For a plain file name, GetDirectoryName returns an empty string, which resolves
				// to the client root.
				CreateDirectory(folder);
			}

			// Resolve the specifed path
			string target = ResolveTarget(path);

			// Resolve the file mode
			FileMode fileMode = overwrite ? FileMode.Create : FileMode.Append;

			// Appending allows write access only
			FileAccess fileAccess = overwrite ? FileAccess.ReadWrite : FileAccess.Write;

			// Check if we're using isolated storage
			if (!_useIsolatedStorage)
			{
				// Open the file for writing through the file streaming API
				return new FileStream(target, fileMode, fileAccess);
			}

			// Return an IsolatedStorageFileStream
			return new IsolatedStorageFileStream(
				target,
				fileMode,
				fileAccess,
				_isolatedStorageFile
			);
		}

		/// <summary>
		/// Determine if the specifed file exists underneath the internal root
		/// </summary>
		/// <param name="path">Path of the file (relative to the internal root)</param>
		public virtual bool FileExists(string path)
		{
			// Resolve the specifed path
			string target = ResolveTarget(path);

			// Check if we're using isolated storage
			if (!_useIsolatedStorage)
			{
				return System.IO.File.Exists(target);
			}

			// Wrap check in Any
			return _isolatedStorageFile.GetFileNames(target).Any();
		}

		/// <summary>
		/// Determine if the specifed path exists underneath the internal root
		/// </summary>
		/// <param name="path">Path of the directory to test</param>
		public bool DirectoryExists(string path)
		{
			// Resolve the specifed path
			string target = ResolveTarget(path);

			// The trailing separator is trimmed, so the root is tested as "...\<hash>" rather than
			// "...\<hash>\".
			if (target.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase))
			{
				// TrimEnd removes every trailing separator, not just one.
				target = target.TrimEnd(Path.DirectorySeparatorChar);
			}

			// Check if we're using isolated storage
			if (!_useIsolatedStorage)
			{
				return System.IO.Directory.Exists(target);
			}

			return _isolatedStorageFile.DirectoryExists(target);
		}

		/// <summary>
		/// Create the specifed directory (and all missing directories on the path)
		/// </summary>
		/// <param name="path">Path of the directory to create</param>
		public void CreateDirectory(string path)
		{
			// Resolve the specifed path
			string target = ResolveTarget(path);

			// Check if we're using isolated storage
			if (_useIsolatedStorage)
			{
				// Missing intermediate directories are created along the way.
				_isolatedStorageFile.CreateDirectory(target);
				return;
			}

			System.IO.Directory.CreateDirectory(target);
		}

		/// <summary>
		/// Delete the specifed file underneath the internal root
		/// </summary>
		/// <param name="path">Path of the file (relative to the internal root)</param>
		public virtual void Delete(string path)
		{
			// Resolve the specifed path
			string target = ResolveTarget(path);

			// Check if we're using isolated storage
			if (_useIsolatedStorage)
			{
				_isolatedStorageFile.DeleteFile(target);
				return;
			}

			System.IO.File.Delete(target);
		}

		/// <summary>
		/// Delete the specified subtree underneath the internal root
		/// </summary>
		/// <param name="path">Path of the parent folder to delete</param>
		public virtual void DeleteTree(string path)
		{
			// Resolve the specifed path
			string target = ResolveTarget(path);

			// The tree is walked manually by DeleteIsolatedStorageDirectory, which removes files
			// first and then folders, bottom-up.
			if (_useIsolatedStorage)
			{
				// Delete the directory
				DeleteIsolatedStorageDirectory(_isolatedStorageFile, target);
				return;
			}

			// A recursive delete removes the client root itself too. A missing root throws, and
			// DeleteAll turns that into false.
			System.IO.Directory.Delete(target, recursive: true);
		}

		#endregion

		#region Private Methods
		/// <summary>
		/// Resolve the provided file path, underneath the internal root
		/// </summary>
		/// <param name="path">The path to resolve</param>
		private string ResolveTarget(string path)
		{
			// Do not allow full-paths to be provided
			if (path.StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase) ||
				path.StartsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase) ||
				path.StartsWith(".", StringComparison.OrdinalIgnoreCase)
			)
			{
				// Paths starting with a separator or a dot are rejected, including any name like
				// ".x", not only "..". Path.Combine would return an absolute second argument
				// unchanged. An empty path passes and resolves to the client root.
				throw new OAuthStorageException("An insecure path was specified");
			}

			// Resolve the target location
			return Path.Combine(BaseDirectory, path);
		}

		/// <summary>
		/// Manually delete the isolated storage directory and sub-directories
		/// </summary>
		/// <param name="isolatedStorageFile">Isolated storage file to operate on</param>
		/// <param name="path">Path of the folder to delete</param>
		private static void DeleteIsolatedStorageDirectory(
			System.IO.IsolatedStorage.IsolatedStorageFile isolatedStorageFile,
			string path
		)
		{
			// Append directory separator if needed		
			if (!path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase))
			{
				// This makes the mask "dir\*" rather than "dir*", which would also match sibling
				// names beginning with "dir".
				path += Path.DirectorySeparatorChar.ToString();
			}

			// Resolve the search mask underneath the path
			string searchMask = path + "*";

			// Delete all files underneath the folder
			foreach (string file in isolatedStorageFile.GetFileNames(searchMask))
			{
				// Delete the specified file
				isolatedStorageFile.DeleteFile(Path.Combine(path, file));
			}

			// Delete all sub-directories underneath the folder
			foreach (string folder in isolatedStorageFile.GetDirectoryNames(searchMask))
			{
				// Delete directory recursively
				DeleteIsolatedStorageDirectory(isolatedStorageFile, Path.Combine(path, folder));
			}

			// Delete the folder
			isolatedStorageFile.DeleteDirectory(path);

		}
		#endregion
	}
}
