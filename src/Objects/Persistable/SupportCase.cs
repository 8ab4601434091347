using System;

namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A case that the support server opened for this client, by case number.
    /// </summary>
    public class SupportCase
    {
        public long Id { get; set; }

        public string CaseNumber { get; set; }

        public string AlertId { get; set; }

        public string ServiceTag { get; set; }

        public bool IsBasicWarranty { get; set; }

        public DateTime CreatedDate { get; set; }
    }
}
