/*
 * An interface with no members, so it adds no contract.
 */
namespace Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces
{
    internal interface IBannerService
    {
    }
}
