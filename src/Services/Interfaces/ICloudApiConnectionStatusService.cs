/*
 * Exposes one check, IsConnected, answering whether the cloud API connection holds.
 */
namespace Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces
{
    internal interface ICloudApiConnectionStatusService
    {
        bool IsConnected();
    }
}
