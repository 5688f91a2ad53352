using System.Threading.Tasks;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// A condition that must be satisfied before a token refresh or an authorisation proceeds;
    /// handed in by the library's caller
    /// </summary>
    public interface IAuthorisationPrecondition
    {
        /// <summary>
        /// Determine whether the authorisation may proceed
        /// </summary>
        /// <returns>True to proceed, false to abort</returns>
        Task<bool> ShouldBeginAuthorisationAsync();
    }
}
