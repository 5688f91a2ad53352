namespace Sage.CloudID.OAuthClient.Exceptions
{
    /// <summary>
    /// Marks an exception that is an expected outcome, which is not logged as an error
    /// </summary>
    public interface IOAuthNotLoggedException
    {
    }
}
