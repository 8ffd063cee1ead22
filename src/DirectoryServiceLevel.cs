namespace Obrotro.DirectoryServices
{
    /// <summary>
    /// How far a membership test reaches, and so how much it costs.
    /// </summary>
    public enum DirectoryServiceLevel
    {
        Local,
        Cheapest,
        Expensive
    }
}
