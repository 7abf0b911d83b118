/*
 * Names the two ways pending delivery changes can end: confirmed or rejected.
 */
namespace Resto.Front.Api.LogisticsConnectorPlugin.Models
{
    public enum DeliveryChangesConfirmationSource
    {
        Confirmed,
        Rejected
    }
}
