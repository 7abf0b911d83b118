/*
 * Turns a ride status received as text into the matching RideStatus value. Each case label spells
 * the same name as the enum member it returns, so the mapping is exact name to member, compared by
 * ordinal string equality. Any other text, including different casing, surrounding spaces or null,
 * reaches the default branch and throws instead of falling back to a value. A RideStatus member
 * that has no case here cannot be produced from text, so new members need a line added.
 */
namespace Resto.Front.Api.LogisticsConnectorPlugin.Helpers
{
    using System;
    using Resto.Front.Api.Data.Brd;

    /// <summary>
    /// Has no state; the single static method is the whole class.
    /// </summary>
    internal class RideStatusHelper
    {
        /// <summary>
        /// Gets its result purely from the switch, with no parsing or trimming of the input; for
        /// example "Delivered" returns RideStatus.Delivered, while "delivered" or "Delivered "
        /// throws ArgumentException.
        /// </summary>
        internal static RideStatus ConvertFrom(string status)
        {
            switch (status)
            {
                // The order of the cases does not affect the result, because every label is a
                // distinct constant and the compiler rejects duplicate labels.
                case "ClaimDraft": return RideStatus.ClaimDraft;
                case "ClaimWaiting": return RideStatus.ClaimWaiting;
                case "ClaimCreated": return RideStatus.ClaimCreated;
                case "Estimating": return RideStatus.Estimating;
                case "EstimatingFailed": return RideStatus.EstimatingFailed;
                case "ReadyForApproval": return RideStatus.ReadyForApproval;
                case "Accepted": return RideStatus.Accepted;
                case "PerformerLookup": return RideStatus.PerformerLookup;
                case "PerformerDraft": return RideStatus.PerformerDraft;
                case "PerformerFound": return RideStatus.PerformerFound;
                case "PerformerNotFound": return RideStatus.PerformerNotFound;
                case "PickupArrived": return RideStatus.PickupArrived;
                case "ReadyForPickupConfirmation": return RideStatus.ReadyForPickupConfirmation;
                case "Pickuped": return RideStatus.Pickuped;
                case "PayWaiting": return RideStatus.PayWaiting;
                case "DeliveryArrived": return RideStatus.DeliveryArrived;
                case "ReadyForDeliveryConfirmation": return RideStatus.ReadyForDeliveryConfirmation;
                case "Delivered": return RideStatus.Delivered;
                case "DeliveredFinish": return RideStatus.DeliveredFinish;
                case "Returning": return RideStatus.Returning;
                case "ReturnArrived": return RideStatus.ReturnArrived;
                case "ReadyForReturnConfirmation": return RideStatus.ReadyForReturnConfirmation;
                case "Returned": return RideStatus.Returned;
                case "ReturnedFinish": return RideStatus.ReturnedFinish;
                // Several cancellation names map to separate members, so callers can tell them
                // apart rather than receiving one shared value.
                case "Cancelled": return RideStatus.Cancelled;
                case "CancelledWithPayment": return RideStatus.CancelledWithPayment;
                case "CancelledByTaxi": return RideStatus.CancelledByTaxi;
                case "CancelledWithItemsOnHands": return RideStatus.CancelledWithItemsOnHands;
                case "Failed": return RideStatus.Failed;
                case "Error": return RideStatus.Error;
                // The text "Undefined" is a value like any other here; only text that matches no
                // label throws.
                case "Undefined": return RideStatus.Undefined;
                case "Created": return RideStatus.Created;
                case "Dispatching": return RideStatus.Dispatching;
                case "Dispatched": return RideStatus.Dispatched;
                case "EstimateError": return RideStatus.EstimateError;
                case "ConfirmationRequired": return RideStatus.ConfirmationRequired;
                case "WaitingForConfirmation": return RideStatus.WaitingForConfirmation;
                case "AcceptedByPerformer": return RideStatus.AcceptedByPerformer;
                case "WaitingForCourier": return RideStatus.WaitingForCourier;
                case "CourierSearch": return RideStatus.CourierSearch;
                case "CourierSearchTimeout": return RideStatus.CourierSearchTimeout;
                case "CourierGoingToOrderOrigin": return RideStatus.CourierGoingToOrderOrigin;
                case "CourierComeToOrderOrigin": return RideStatus.CourierComeToOrderOrigin;
                case "ReceiptCodeRequired": return RideStatus.ReceiptCodeRequired;
                case "WaitingForShipment": return RideStatus.WaitingForShipment;
                case "WillBuy": return RideStatus.WillBuy;
                case "InDelivery": return RideStatus.InDelivery;
                case "PaymentRequired": return RideStatus.PaymentRequired;
                case "CourierComeToOrderDestination": return RideStatus.CourierComeToOrderDestination;
                case "Arrived": return RideStatus.Arrived;
                case "CompletionCodeRequired": return RideStatus.CompletionCodeRequired;
                case "Completed": return RideStatus.Completed;
                case "ReturningRegistered": return RideStatus.ReturningRegistered;
                case "ReturnCodeRequired": return RideStatus.ReturnCodeRequired;
                case "ReturnCompleted": return RideStatus.ReturnCompleted;
                case "CancelledByWarehouseAdministrator": return RideStatus.CancelledByWarehouseAdministrator;
                case "CancelledSoon": return RideStatus.CancelledSoon;
                case "RideIsOver": return RideStatus.RideIsOver;
                case "DeliveryError": return RideStatus.DeliveryError;
                // Catches null as well, since no case label matches null; the message quotes the
                // received text and names the parameter as status, so a failing value can be
                // spotted in logs.
                default: throw new ArgumentException($"Unknown {nameof(RideStatus)} value: '{status}'", nameof(status));
            }
        }
    }
}
