/*
 * Holds the plugin settings read and written as XML: a client id, API retry delay, metrics send
 * offset and the stored history of per-user metrics.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Resto.Front.Api.LogisticsConnectorPlugin.Data.Metrics;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Data
{
    public class Config : IConfig
    {
        [XmlElement]
        public Guid ClientId { get; set; }
        
        [XmlElement]
        public int CloudApiCallRetryDelaySeconds { get; set; }

        [XmlElement]
        public int MetricsSendOffsetMinutes { get; set; }
        
        /// <summary>
        /// Starts as an empty list, so a document without MetricsHistory yields an empty history
        /// rather than null.
        /// </summary>
        [XmlArray("MetricsHistory")]
        [XmlArrayItem("UserMetrics")]
        public List<UserMetrics> MetricsHistory { get; set; } = new List<UserMetrics>();

        private static readonly TimeSpan JitterWindowForSendMetrics = TimeSpan.FromHours(12);
    }
}
