/*
 * Declares configuration values: client identifier, retry delay in seconds, metrics send offset in
 * minutes, and a UserMetrics history list.
 */
using System;
using System.Collections.Generic;

using Resto.Front.Api.LogisticsConnectorPlugin.Data.Metrics;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Data
{
    public interface IConfig
    {
        /// <summary>
        /// The only member here that can also be set.
        /// </summary>
        Guid ClientId { get; set; }

        int CloudApiCallRetryDelaySeconds { get; }

        int MetricsSendOffsetMinutes { get; }

        List<UserMetrics> MetricsHistory { get; }
    }
}
