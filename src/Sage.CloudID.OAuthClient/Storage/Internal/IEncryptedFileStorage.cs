using System.Collections.Concurrent;
using System;
using System.Security.Cryptography;
using System.Security.Principal;
#if NETSTANDARD || WINDOWS_UWP
using System.Runtime.CompilerServices;
#endif
#if WINDOWS_UWP
using Windows.Security.Cryptography.DataProtection;
#endif

namespace Sage.CloudID.OAuthClient.Storage.Internal
{
    public interface IEncryptedFileStorage : IDisposable
    {
        Token ReadToken(string key);
        string ReadValue(string key);
        void StoreValue(string key, Token token, bool overwrite = true);
        void StoreValue(string key, string value, bool overwrite = true);
        bool DeleteValue(string key);
        bool DeleteAll();

    }
}
