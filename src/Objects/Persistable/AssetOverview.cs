namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// The inventory of an asset, as read from the OME REST service.
    /// </summary>
    public class AssetOverview
    {
        public long Id { get; set; }

        public string ServiceTag { get; set; }

        public string DeviceType { get; set; }

        public string DeviceTypeDescription { get; set; }

        public string Model { get; set; }

        public string Inventory { get; set; }
    }
}
