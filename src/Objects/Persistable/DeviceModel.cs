namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A device model, with its type, its credentials and the schedule policy of its diagnostics.
    /// </summary>
    public class DeviceModel
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public DeviceType DeviceType { get; set; }

        public Credential Credentials { get; set; }

        public string SchedulePolicy { get; set; }
    }
}
