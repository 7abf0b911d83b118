/*
 * One generic call per cloud route: it sends a request object and returns a response object, both
 * reference types.
 */
namespace Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces
{
    /// <summary>
    /// Вызовы маршрутов облака.
    /// </summary>
    internal interface ICloudApiClient
    {
        TResponse Call<TRequest, TResponse>(string route, TRequest request)
            where TRequest : class
            where TResponse : class;
    }
}
