/*
 * Books and cancels external-courier rides for delivery orders and mirrors ride progress back onto
 * the orders. The constructor subscribes to delivery courier and status events and to ride data
 * events, and Dispose removes the same three handlers. Courier changes cancel the old external
 * ride and then book a new one through the cloud API, retrying while the server reports the order
 * as not found. Ride status updates stop tracking for finished rides, flag delivery problems or
 * mark the delivery delivered, and rebuild the delivery comment from the stored ride fields.
 * Failures are logged and shown as error messages and as a problem on the delivery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using iikoTransport.EmployeesService.Contracts.FrontPlugin;
using iikoTransport.EmployeesService.Contracts.FrontPlugin.OneSync;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.LogisticsConnectorPlugin.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Helpers;
using Resto.Front.Api.LogisticsConnectorPlugin.Localization;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    /// <summary>
    /// Manages delivery rides for orders handled by external couriers.
    /// </summary>
    internal class RideManager : IRideManager, IDisposable
    {
        /// <summary>
        /// Passed as the source with every error message this class raises through AddErrorMessage.
        /// </summary>
        private const string PluginName = nameof(LogisticsConnectorPlugin);

        /// <summary>
        /// All dependencies come from the constructor and are never reassigned; the two observers
        /// are also the event sources unsubscribed in Dispose.
        /// </summary>
        private readonly ICloudApiClient cloudApiClient;
        private readonly IOperationService operationService;
        private readonly IDeliveryFrontObserverService deliveryObserver;
        private readonly IRideObserverService rideObserverService;
        private readonly IIntegrationService integrationService;
        private readonly IDeliveryEditService deliveryEditService;
        private readonly IConfigService configService;
        private readonly ILog log;

        /// <summary>
        /// Reasons sent in the cancel request, one per caller: a courier change or a delivery
        /// cancellation.
        /// </summary>
        private const string CancellationReasonCourierChanged = "Change of courier";
        private const string CancellationReasonDeliveryCancelled = "Delivery cancelled";
        /// <summary>
        /// Response status that makes CreateRide retry; any other failed status ends the retry loop
        /// at once.
        /// </summary>
        private const string OrderNotFoundStatus = "OrderNotFound";

        /// <summary>
        /// Ride statuses treated as finished: a ride data change to one of them stops tracking, and
        /// CancelRide skips the cloud call when the order already holds one.
        /// </summary>
        public static RideStatus[] TerminalStatuses =
            new[] { RideStatus.Cancelled, RideStatus.RideIsOver, RideStatus.DeliveryError, RideStatus.PerformerNotFound, RideStatus.Estimating };

        public RideManager(
            IOperationService operationService,
            IDeliveryFrontObserverService deliveryObserver,
            IRideObserverService rideObserverService,
            IIntegrationService integrationService,
            IDeliveryEditService deliveryEditService,
            IConfigService configService,
            ILog log,
            ICloudApiClient cloudApiClient)
        {
            this.operationService = operationService;
            this.deliveryObserver = deliveryObserver;
            this.rideObserverService = rideObserverService;
            this.integrationService = integrationService;
            this.deliveryEditService = deliveryEditService;
            this.configService = configService;
            this.log = log;
            this.cloudApiClient = cloudApiClient;

            // Subscribing here means the handlers run from construction on, which is why Dispose
            // must be called to detach them.
            deliveryObserver.CourierChanged += DeliveryObserver_CourierChanged;
            deliveryObserver.StatusChanged += DeliveryObserver_StatusChanged;
            rideObserverService.RideExternalDataChanged += RideObserverService_RideExternalDataChanged;
        }

        /// <summary>
        /// Handlers are async void, so each one catches every exception itself and logs it; nothing
        /// is rethrown to the event source.
        /// </summary>
        private async void DeliveryObserver_StatusChanged(object sender, DeliveryStatusChangedEventArgs e)
        {
            try
            {
                var deliveryOrder = e.DeliveryOrder;
                var status = e.CurrentStatus;
                // Orders with no courier or with an in-house courier are ignored entirely.
                if (deliveryOrder.Courier == null || !deliveryOrder.Courier.IsExternalCourier())
                {
                    return;
                }

                // A cancel request is sent only while the order is tracked, meaning a ride is
                // still in progress.
                if (status == DeliveryStatus.Cancelled && rideObserverService.IsTracking(deliveryOrder))
                {
                    await CancelRide(deliveryOrder.Id, CancellationReasonDeliveryCancelled);
                }

                // Closing stops tracking without a cloud call; status values other than Cancelled
                // and Closed change nothing.
                if (status == DeliveryStatus.Closed)
                {
                    rideObserverService.StopTracking(deliveryOrder);
                }
            }
            catch (Exception exception)
            {
                log.Error(exception.Message, exception);
            }
        }

        private async void DeliveryObserver_CourierChanged(object sender, DeliveryCourierChangedEventArgs e)
        {
            try
            {
                IDeliveryOrder deliveryOrder = operationService.GetDeliveryOrderById(e.OrderId);
                // With no previous courier there is nothing to cancel or reset, so only the new
                // courier is handled.
                if (e.PreviousCourierId.HasValue)
                {
                    // The previous courier is looked up by id to learn whether the old ride was
                    // external.
                    var previousCourier = operationService.GetUserById(e.PreviousCourierId.Value);
                    var isPreviousExternalCourier = previousCourier.IsExternalCourier();
                    if (isPreviousExternalCourier)
                    {
                        // Tracking means the previous ride is still active, so it is cancelled.
                        // The reset below is skipped because CancelRide resets the 3pl info
                        // itself on success.
                        if (rideObserverService.IsTracking(deliveryOrder))
                        {
                            // Cancellation of previous delivery ride will become if previous ride is still in progress
                            await CancelRide(e.OrderId, CancellationReasonCourierChanged);
                        }
                        else
                        {
                            // If the previous ride has finished, keep the 'delivered' status to avoid resetting its data
                            var rideStatus = deliveryOrder.GetRideStatus3pl(operationService);
                            if (rideStatus != RideStatus.RideIsOver)
                            {
                                deliveryEditService.TryReset3plInfo(deliveryOrder.Id);
                            }
                        }
                    }
                }

                // The ride for the new external courier is booked after the previous courier's
                // ride is handled: both rides share the order id, so a later cancel would hit it.
                if (e.NewCourier is not null && e.NewCourier.IsExternalCourier())
                {
                    await CreateRide(e.OrderId);
                }
            }
            catch (Exception exception)
            {
                log.Error(exception.Message, exception);
            }
        }

        /// <summary>
        /// Books a ride for the order; the outcome is reported through the delivery problem flag
        /// and error messages, not a return value.
        /// </summary>
        private async Task CreateRide(Guid orderId)
        {
            IDeliveryOrder? deliveryOrder = null;
            try
            {
                deliveryOrder = operationService.GetDeliveryOrderById(orderId);
                // A ride for a delivered, closed or cancelled order is refused and only logged,
                // before tracking starts.
                if (deliveryOrder.DeliveryStatus.In(DeliveryStatus.Delivered, DeliveryStatus.Closed, DeliveryStatus.Cancelled))
                {
                    log.Error($"Ride cannot be created for order {deliveryOrder.ToLogString()} in status '{deliveryOrder.DeliveryStatus}'.");
                    return;
                }

                // The integration id is part of the request; without it the exception is caught
                // below and reported as a failed ride.
                var oneSyncEcs = integrationService.TryGetIntegration<OneSyncEcsSystem>(IntegrationService.ECS_ONESYNC_NAME);
                if (oneSyncEcs == null)
                {
                    throw new InvalidOperationException("Integration 'OneSync' is not available.");
                }

                // Tracking starts before the request, and each failure path below stops it again,
                // so a failed booking leaves the order untracked.
                rideObserverService.StartTracking(deliveryOrder);

                var request = new CreateDeliveryRequest(oneSyncEcs.Id, deliveryOrder.DeliveryId, deliveryOrder.Id, deliveryOrder.Number, deliveryOrder.ExpectedDeliverTime);

                // At most three calls and two waits: after OrderNotFound the log shows 2 then 1
                // then 0 attempts, waiting only while attemptsLeft is above 1, so the third
                // failure exits without delay.
                var attemptsLeft = 3;
                CreateDeliveryResponse response;
                do
                {
                    // The synchronous cloud call runs on the thread pool so the awaiting handler
                    // does not block on it.
                    response = await Task.Run(() => cloudApiClient.Call<CreateDeliveryRequest, CreateDeliveryResponse>("PluginsOneSyncEcs/CreateDelivery", request));
                    if (response.Success || response.Status != OrderNotFoundStatus)
                    {
                        break;
                    }

                    var retryDelaySeconds = configService.Config.CloudApiCallRetryDelaySeconds;
                    log.Info($"{nameof(CreateRide)}: Order {deliveryOrder.ToLogString()} not found on server, retrying in {retryDelaySeconds}s. Attempts: {attemptsLeft - 1}.");
                    if (attemptsLeft > 1)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(retryDelaySeconds));
                    }
                } while (--attemptsLeft > 0);

                if (response.Success)
                {
                    // A successful booking clears any problem flag already set on the delivery.
                    if (deliveryOrder.HasProblem)
                    {
                        deliveryEditService.TrySetDeliveryProblem(deliveryOrder.Id, false, "", true);
                    }
                }
                else
                {
                    ShowErrorAndStopTracking(response);
                }
            }
            catch (Exception exception)
            {
                // deliveryOrder may still be null here if the lookup itself threw, so the helper
                // falls back to number 0 and skips StopTracking.
                ShowErrorAndStopTracking();
                log.Error(exception.Message, exception);
            }

            // Logs the server message, shows a user message, marks the delivery as having a
            // problem and stops tracking.
            void ShowErrorAndStopTracking(CreateDeliveryResponse? response = null)
            {
                if (response?.ErrorMessage != null)
                {
                    log.Error(response.ErrorMessage);
                }

                var number = deliveryOrder?.Number ?? 0;
                // The message names the server's error text only when the response carries an HTTP
                // status code; exceptions and other failures use the generic format.
                var message = response?.HttpStatusCode is not null
                    ? string.Format(UIResources.CreateRideFailedReasonFormat, number, response.ErrorMessage)
                    : string.Format(UIResources.CreateRideFailedFormat, number);

                operationService.AddErrorMessage(message, PluginName);
                deliveryEditService.TrySetDeliveryProblem(orderId, true, message, true);

                if (deliveryOrder != null)
                {
                    rideObserverService.StopTracking(deliveryOrder);
                }
            }
        }

        /// <summary>
        /// Cancels the ride for the order and, on success, stops tracking and clears the ride data;
        /// on failure the delivery is flagged with a problem.
        /// </summary>
        private async Task CancelRide(Guid orderId, string cancellationReason)
        {
            IDeliveryOrder? deliveryOrder = null;
            try
            {
                deliveryOrder = operationService.GetDeliveryOrderById(orderId);

                // If the ride has ended, no cancellation is needed
                var currentRideStatus = deliveryOrder.GetRideStatus3pl(operationService);
                // With no stored ride status the cancel call is still made; only a status from
                // TerminalStatuses skips it.
                if (currentRideStatus.HasValue && currentRideStatus.Value.In(TerminalStatuses))
                {
                    log.Info($"Delivery {deliveryOrder.ToLogString()} is in terminal ride status '{currentRideStatus}', ride cancellation will be skipped.");
                    return;
                }

                // When the order has a StornedOrderId, that id is sent in the request instead of
                // the order's own id.
                var rideOrderId = deliveryOrder.StornedOrderId ?? orderId;
                var request = new CancelDeliveryRequest(rideOrderId, cancellationReason);
                var response = await Task.Run(() => cloudApiClient.Call<CancelDeliveryRequest, CancelDeliveryResponse>("PluginsOneSyncEcs/CancelDelivery", request));
                if (response.Success)
                {
                    // Tracking stops only on success; a failed cancel leaves the order tracked.
                    rideObserverService.StopTracking(deliveryOrder);
                    deliveryEditService.TryReset3plInfo(deliveryOrder.Id);
                }
                else
                {
                    ShowErrorAndSetProblem(response.ErrorMessage);
                }
            }
            catch (Exception exception)
            {
                ShowErrorAndSetProblem();
                log.Error(exception.Message, exception);
            }

            // Same reporting as in CreateRide, but tracking is left unchanged and no server text
            // goes into the user message.
            void ShowErrorAndSetProblem(string? responseError = null)
            {
                if (responseError != null)
                {
                    log.Error(responseError);
                }

                var message = string.Format(UIResources.CancelRideFailedFormat, deliveryOrder?.Number ?? 0);
                operationService.AddErrorMessage(message, PluginName);
                deliveryEditService.TrySetDeliveryProblem(orderId, true, message, true);
            }
        }

        /// <summary>
        /// Reacts to changed ride data; each entry holds the old and new value of one external data
        /// key.
        /// </summary>
        private void RideObserverService_RideExternalDataChanged(object sender, RideExternalDataChangedEventArgs e)
        {
            try
            {
                IDeliveryOrder order = operationService.GetDeliveryOrderById(e.OrderId);
                IReadOnlyDictionary<string, (string oldValue, string newValue)> changedValues = e.ChangedValues;
                var rideCancelled = false;
                // Status handling runs only when the status key is among the changes and its value
                // really differs.
                if (changedValues.TryGetValue("status3pl", out var statusValues)
                    && statusValues.oldValue != statusValues.newValue)
                {
                    var rideStatus = RideStatusHelper.ConvertFrom(statusValues.newValue);

                    // Tracking stops before the checks below run, so they act on an order no
                    // longer tracked.
                    if (rideStatus.In(TerminalStatuses))
                    {
                        rideObserverService.StopTracking(order);
                    }

                    // These checks are independent: at most one of them acts for a given status.
                    CheckRideOnCancelled(order, rideStatus);
                    CheckRideOnErrorStatus(e.OrderId, rideStatus);
                    CheckRideOnDelivered(order, rideStatus);

                    // After Cancelled the 3pl info may already have been reset by
                    // CheckRideOnCancelled. Rewriting the comment would bring back stale values.
                    rideCancelled = rideStatus == RideStatus.Cancelled;
                }

                // Skip updating 3pl info when Cancelled, since deliveryEditService.TryReset3plInfo may have reset all statuses already
                if (!rideCancelled)
                {
                    // Runs for every other change, including changes without a status, so courier
                    // or vehicle updates still refresh the comment.
                    Update3plInfo(order, changedValues);
                }
            }
            catch (Exception exception)
            {
                log.Error(exception.Message, exception);
            }
        }

        /// <summary>
        /// A Cancelled status shows a message and resets the ride data, passing the message along.
        /// </summary>
        private void CheckRideOnCancelled(IDeliveryOrder order, RideStatus rideStatus)
        {
            // A ride that ends normally reports RideIsOver, which is no cancellation.
            if (rideStatus == RideStatus.Cancelled)
            {
                var message = string.Format(UIResources.RideCancelledByOneSyncFormat, order.Number);
                operationService.AddErrorMessage(message, PluginName);
                deliveryEditService.TryReset3plInfo(order.Id, message);
            }
        }

        /// <summary>
        /// Only Estimating and PerformerNotFound flag the delivery with a problem; every other
        /// status returns without action.
        /// </summary>
        private void CheckRideOnErrorStatus(Guid orderId, RideStatus rideStatus)
        {
            var message = rideStatus switch
            {
                RideStatus.Estimating => UIResources.EstimatingFailed,
                RideStatus.PerformerNotFound => UIResources.PerformerNotFound,
                _ => null
            };

            if (message is null)
            {
                return;
            }

            deliveryEditService.TrySetDeliveryProblem(orderId, true, message, true);
        }

        /// <summary>
        /// A WillBuy or InDelivery ride status marks the delivery delivered, but only while the
        /// delivery is OnWay; other delivery statuses are left alone.
        /// </summary>
        private void CheckRideOnDelivered(IDeliveryOrder order, RideStatus rideStatus)
        {
            if ((rideStatus == RideStatus.WillBuy || rideStatus == RideStatus.InDelivery)
                && order.DeliveryStatus == DeliveryStatus.OnWay)
            {
                deliveryEditService.TrySetDeliveryDelivered(order.Id, true);
            }
        }

        /// <summary>
        /// Builds the delivery comment from seven ride fields, using new values where changed and
        /// stored ones otherwise.
        /// </summary>
        private void Update3plInfo(IOrder order, IReadOnlyDictionary<string, (string oldValue, string newValue)> changedValues)
        {
            string? status3pl = GetValueOrFallback(order, changedValues, "status3pl");
            string? courierName3pl = GetValueOrFallback(order, changedValues, "courierName3pl");
            string? courierPhone3pl = GetValueOrFallback(order, changedValues, "courierPhone3pl");
            string? courierPhoneExtension3pl = GetValueOrFallback(order, changedValues, "courierPhoneExtension3pl");
            string? courierVehiclePlate3pl = GetValueOrFallback(order, changedValues, "courierVehiclePlate3pl");
            string? courierVehicleModel3pl = GetValueOrFallback(order, changedValues, "courierVehicleModel3pl");
            string? courierVehicleColor3pl = GetValueOrFallback(order, changedValues, "courierVehicleColor3pl");

            // The raw status is turned into its display text; null or empty stays as it is and is
            // dropped below.
            var status3plDisplay = !status3pl.IsNullOrEmpty() ? RideStatusHelper.ConvertFrom(status3pl!).ToUserString() : status3pl;
            var phoneString = PhoneHelper.GetPhoneString(courierPhone3pl, courierPhoneExtension3pl);
            // Empty parts are skipped, so plate and color without a model join as "plate color"
            // with one space.
            var vehicleInfo = string.Join(" ", new[] { courierVehiclePlate3pl, courierVehicleModel3pl, courierVehicleColor3pl }.Where(v => !v.IsNullOrEmpty()));
            // Parts are joined with " | " after dropping empty ones; with only a status and
            // vehicle info the comment is "status text | vehicle info", with no empty slots
            // between.
            var comment = string.Join(" | ", new[] { status3plDisplay, courierName3pl, phoneString, vehicleInfo }.Where(v => !v.IsNullOrEmpty()));

            deliveryEditService.TryChangeDeliveryComment(order.Id, comment);
        }

        /// <summary>
        /// A key present in the changes wins even if its new value is null or empty; only a missing
        /// key falls back to the value stored on the order.
        /// </summary>
        private string? GetValueOrFallback(IOrder order, IReadOnlyDictionary<string, (string oldValue, string newValue)> changedValues, string key)
        {
            return !changedValues.TryGetValue(key, out var pair)
                ? operationService.TryGetOrderExternalDataByKey(order, key) //If there's no new change, we take the old value
                : pair.newValue;
        }

        /// <summary>
        /// Removes the three handlers added in the constructor, so events raised after disposal no
        /// longer reach this instance.
        /// </summary>
        public void Dispose()
        {
            deliveryObserver.CourierChanged -= DeliveryObserver_CourierChanged;
            deliveryObserver.StatusChanged -= DeliveryObserver_StatusChanged;
            rideObserverService.RideExternalDataChanged -= RideObserverService_RideExternalDataChanged;
        }
    }
}
