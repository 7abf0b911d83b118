/*
 * Declares a metrics service with a single parameterless Start method.
 */
using Resto.Front.Api.LogisticsConnectorPlugin.Data.Metrics;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces
{
    internal interface IMetricsService
    {
        void Start();
    }
}
