namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService
{
    /// <summary>
    /// The Win32 logon types that LogonUser takes.
    /// </summary>
    public enum LogonType
    {
        Service = 5
    }
}
