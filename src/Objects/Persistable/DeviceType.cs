namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A kind of device, such as a server or a switch.
    /// </summary>
    public class DeviceType
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }
}
