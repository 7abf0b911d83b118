/*
 * An interface with no members, so it adds no contract.
 */
namespace Resto.Front.Api.LogisticsConnectorPlugin.Models.Interfaces
{
    public interface ICourierOrderInfoModel
    {
    }
}
