namespace Obrotro.DirectoryServices
{
    /// <summary>
    /// Base of the requests that a DirectoryService takes.
    /// </summary>
    public abstract class DirectorySearchRequest
    {
    }
}
