using System;
using System.Linq;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Recognises the URL that the sign-in sends the browser back to, with its answer
    /// </summary>
    public class AuthorisationResultUrlChecker
    {
        /// <summary>
        /// Determine whether a URL holds the sign-in's answer
        /// </summary>
        /// <param name="url">URL to check</param>
        /// <returns>True if the URL is absolute and its query holds a code or an error parameter</returns>
        public bool IsAuthorisationResultUrl(string url) {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return false;

            return uri.Query.TrimStart('?').Split('&')
                .Select(parameter => parameter.Split('=')[0])
                .Any(name => name == "code" || name == "error");
        }
    }
}
