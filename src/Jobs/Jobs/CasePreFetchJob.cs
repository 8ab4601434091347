namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Fetches the client's cases once, at start.
    /// </summary>
    public class CasePreFetchJob : CaseQueryJob
    {
    }
}
