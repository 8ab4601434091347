namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// One application setting; its value is stored encrypted when IsEncrypted is set.
    /// </summary>
    public class ApplicationSetting
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public bool IsEncrypted { get; set; }
    }
}
