namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A named property of a device model; its value is stored encrypted when IsEncrypted is set.
    /// </summary>
    public class DeviceProperties
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public bool IsEncrypted { get; set; }
    }
}
