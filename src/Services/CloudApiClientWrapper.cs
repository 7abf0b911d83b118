/*
 * Implements ICloudApiClient by forwarding each Call to one CloudApiClient created with the
 * wrapper and returning its response unchanged.
 */
using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    /// <summary>
    /// Обертка над стандартным CloudApiClient.
    /// </summary>
    /// <inheritdoc cref="ICloudApiClient"/>
    internal class CloudApiClientWrapper : ICloudApiClient
    {
        private readonly CloudApiClient _client = new CloudApiClient();
        /// <summary>
        /// Route and request are passed through as given; both type arguments must be reference
        /// types.
        /// </summary>
        public TResponse Call<TRequest, TResponse>(string route, TRequest request)
            where TRequest : class
            where TResponse : class
        {
            return _client.Call<TRequest, TResponse>(route, request);
        }
    }
}
