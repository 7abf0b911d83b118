// Stand-in for the host program's data types (namespaces Resto.Front.Api.Data.*): only the members
// that the plug-in reads. The in-memory host's classes in InMemoryHost.cs implement them.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill
    }

    public enum DeliveryStatus
    {
        New,
        OnWay,
        Delivered,
        Closed,
        Cancelled
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        Guid DeliveryId { get; }
        DeliveryStatus DeliveryStatus { get; }
        IUser Courier { get; }
        string Comment { get; }
        string ProblemComment { get; }
        bool HasProblem { get; }
        Guid? StornedOrderId { get; }
        DateTime? ExpectedDeliverTime { get; }
        DateTime CreateTime { get; }
        string ExternalNumber { get; }
        string OriginName { get; }
    }

    public sealed class ExternalDataItem
    {
        public string Value { get; }

        public ExternalDataItem(string value)
        {
            Value = value;
        }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        bool IsSessionOpen { get; }
        IReadOnlyDictionary<string, string> PublicExternalData { get; }
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        INSERT,
        UPDATE,
        REMOVE
    }

    public sealed class EntityChangedEventArgs<T>
    {
        public T Entity { get; }
        public EntityEventType EventType { get; }

        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        int? CrmId { get; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IDeliveryOrderEditScreen : IScreen
    {
        Orders.IDeliveryOrder Order { get; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICafeSession
    {
        DateTime OpenTime { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    /// <summary>
    /// Ride statuses of an external courier service; every name that the plug-in uses.
    /// </summary>
    public enum RideStatus
    {
        Undefined,
        Created,
        Dispatching,
        Dispatched,
        ClaimDraft,
        ClaimWaiting,
        ClaimCreated,
        Estimating,
        EstimatingFailed,
        EstimateError,
        ReadyForApproval,
        ConfirmationRequired,
        WaitingForConfirmation,
        Accepted,
        AcceptedByPerformer,
        PerformerLookup,
        PerformerDraft,
        PerformerFound,
        PerformerNotFound,
        WaitingForCourier,
        CourierSearch,
        CourierSearchTimeout,
        CourierGoingToOrderOrigin,
        CourierComeToOrderOrigin,
        PickupArrived,
        ReadyForPickupConfirmation,
        ReceiptCodeRequired,
        Pickuped,
        WaitingForShipment,
        WillBuy,
        InDelivery,
        PayWaiting,
        PaymentRequired,
        DeliveryArrived,
        CourierComeToOrderDestination,
        Arrived,
        ReadyForDeliveryConfirmation,
        CompletionCodeRequired,
        Delivered,
        DeliveredFinish,
        Completed,
        Returning,
        ReturningRegistered,
        ReturnArrived,
        ReadyForReturnConfirmation,
        ReturnCodeRequired,
        Returned,
        ReturnedFinish,
        ReturnCompleted,
        Cancelled,
        CancelledWithPayment,
        CancelledByTaxi,
        CancelledWithItemsOnHands,
        CancelledByWarehouseAdministrator,
        CancelledSoon,
        RideIsOver,
        DeliveryError,
        Failed,
        Error
    }
}
