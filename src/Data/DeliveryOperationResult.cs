namespace Resto.Front.Api.LogisticsConnectorPlugin.Data
{
    public enum DeliveryOperationResult
    {
        Success,
        /// <summary>
        /// The order was in use; the edit waits in the pending queue for a retry.
        /// </summary>
        Queued,
        Failed
    }
}
