// Stand-in for the cloud's contract types (namespaces iikoTransport.EmployeesService.Contracts.*),
// which no registry serves: the members that the plug-in and the cloud stand-in use.
using System;

namespace iikoTransport.EmployeesService.Contracts.FrontPlugin
{
    public sealed class GetEcsListResponse
    {
        public BaseEcsSystem[] EcsInfo { get; set; }
    }

    /// <summary>
    /// An external courier service. Each kind is a class of its own, named {kind}EcsSystem.
    /// </summary>
    public abstract class BaseEcsSystem
    {
        public Guid Id { get; set; }
        public bool IsActive { get; set; }
        public string EcsMode { get; set; }
        public string CourierCallMode { get; set; }
    }

    public sealed class YandexEcsSystem : BaseEcsSystem
    {
    }
}

namespace iikoTransport.EmployeesService.Contracts.FrontPlugin.OneSync
{
    public sealed class OneSyncEcsSystem : BaseEcsSystem
    {
    }

    public sealed class CreateDeliveryRequest
    {
        public Guid EcsId { get; }
        public Guid DeliveryId { get; }
        public Guid OrderId { get; }
        public int OrderNumber { get; }
        public DateTime? ExpectedDeliverTime { get; }

        public CreateDeliveryRequest(Guid ecsId, Guid deliveryId, Guid orderId, int orderNumber, DateTime? expectedDeliverTime)
        {
            EcsId = ecsId;
            DeliveryId = deliveryId;
            OrderId = orderId;
            OrderNumber = orderNumber;
            ExpectedDeliverTime = expectedDeliverTime;
        }
    }

    public sealed class CreateDeliveryResponse
    {
        public bool Success { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
        public int? HttpStatusCode { get; set; }
    }

    public sealed class CancelDeliveryRequest
    {
        public Guid OrderId { get; }
        public string Reason { get; }

        public CancelDeliveryRequest(Guid orderId, string reason)
        {
            OrderId = orderId;
            Reason = reason;
        }
    }

    public sealed class CancelDeliveryResponse
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
