/*
 * Describes one day's per-user click counts for a CRM id in the XML shape kept in the config's
 * metrics history.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Data.Metrics
{
    public class UserData
    {
        [XmlElement]
        public Guid UserId { get; set; }
        [XmlElement]
        public int Clicks { get; set; }
    }

    public class UserMetrics
    {
        [XmlElement]
        public DateTime Date { get; set; }
        [XmlElement]
        public int CrmId { get; set; }
        [XmlArray("Data")]
        [XmlArrayItem("UserData")]
        public List<UserData> Data { get; set; } = new List<UserData>();
    }
}
