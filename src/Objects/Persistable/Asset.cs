namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A device read from the OME REST service, named by its service tag.
    /// </summary>
    public class Asset
    {
        public long Id { get; set; }

        public string ServiceTag { get; set; }

        public string Name { get; set; }

        public DeviceModel DeviceModel { get; set; }
    }
}
