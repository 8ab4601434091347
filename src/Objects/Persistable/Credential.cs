namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// The user name and password used to reach the devices of a model; both are stored encrypted.
    /// </summary>
    public class Credential
    {
        public long Id { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
