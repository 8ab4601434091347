namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService
{
    /// <summary>
    /// The Win32 logon providers that LogonUser takes.
    /// </summary>
    public enum LogonProvider
    {
        Default = 0
    }
}
