using System;

using obdaLor.Model.Common.Enums;

namespace obdaLor.Model
{
    /// <summary>
    /// One alert of the feed for a service and region.
    /// </summary>
    public class Alert
    {
        public Service eService { get; set; }

        public PriceRegion eRegion { get; set; }

        public DateTime PubDate { get; set; }

        public string Heading { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }
    }
}
