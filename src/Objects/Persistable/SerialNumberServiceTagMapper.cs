namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// Maps the serial number of a device to its service tag and device model.
    /// </summary>
    public class SerialNumberServiceTagMapper
    {
        public long Id { get; set; }

        public string SerialNumber { get; set; }

        public string ServiceTag { get; set; }

        public DeviceModel DeviceModel { get; set; }
    }
}
