namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// Maps a property to the device model that it belongs to.
    /// </summary>
    public class DeviceModelPropertiesMapper
    {
        public long Id { get; set; }

        public DeviceModel DeviceModel { get; set; }

        public DeviceProperties DeviceProperty { get; set; }
    }
}
