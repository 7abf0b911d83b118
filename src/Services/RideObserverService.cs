/*
 * Keeps, for each tracked delivery order, the last seen values of seven 3pl external-data keys and
 * reports which of them changed. StartTracking takes a snapshot of the current values. Each
 * DeliveryOrderChanged notification for a tracked order reads the values again, compares them key
 * by key and replaces the snapshot, and RideExternalDataChanged then carries the old and new
 * values of the keys that differ. Notifications for untracked orders are ignored, and StopTracking
 * drops the snapshot. One lock guards the snapshot dictionary between notification callbacks and
 * callers of the tracking methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.LogisticsConnectorPlugin.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    /// <summary>
    /// Follows the 3pl external data of the tracked delivery orders and raises
    /// RideExternalDataChanged with the keys whose values differ from the ones seen last.
    /// </summary>
    internal class RideObserverService : IRideObserverService, IDisposable
    {
        /// <summary>
        /// The keys RideManager reads to build the delivery comment.
        /// </summary>
        private static readonly string[] RideDataKeys =
        {
            "status3pl", "courierName3pl", "courierPhone3pl", "courierPhoneExtension3pl",
            "courierVehiclePlate3pl", "courierVehicleModel3pl", "courierVehicleColor3pl"
        };

        private readonly IOperationService operationService;
        private readonly ILog log;
        /// <summary>
        /// Subscription to DeliveryOrderChanged, made in the constructor and ended only by Dispose.
        /// </summary>
        private readonly IDisposable subscription;
        private readonly object syncLock = new object();

        /// <summary>
        /// Keyed by order Id: the values of RideDataKeys seen last, taken first at StartTracking.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<string, string>> trackedRides = new Dictionary<Guid, Dictionary<string, string>>();

        public event EventHandler<RideExternalDataChangedEventArgs> RideExternalDataChanged;

        public RideObserverService(IOperationService operationService, INotificationService notificationService, ILog log)
        {
            this.operationService = operationService;
            this.log = log;
            // Every event is handled whatever its EventType, so a REMOVE of a tracked order is
            // read and compared like an update.
            subscription = notificationService.DeliveryOrderChanged.Subscribe(args => OnDeliveryOrderChanged(args.Entity));
            log.Info($"{nameof(RideObserverService)}: Initialized.");
        }

        public void StartTracking(IDeliveryOrder deliveryOrder)
        {
            // Calling this again for an order already tracked replaces its snapshot with the
            // current values, so changes made between the two calls are never reported.
            lock (syncLock)
                trackedRides[deliveryOrder.Id] = ReadRideData(deliveryOrder);
            log.Info($"{nameof(RideObserverService)}: Tracking ride of delivery {deliveryOrder.ToLogString()}.");
        }

        public void StopTracking(IDeliveryOrder deliveryOrder)
        {
            lock (syncLock)
            {
                // An order that was not tracked returns here without logging.
                if (!trackedRides.Remove(deliveryOrder.Id))
                    return;
            }
            log.Info($"{nameof(RideObserverService)}: Stopped tracking ride of delivery {deliveryOrder.ToLogString()}.");
        }

        public bool IsTracking(IDeliveryOrder deliveryOrder)
        {
            lock (syncLock)
                return trackedRides.ContainsKey(deliveryOrder.Id);
        }

        private void OnDeliveryOrderChanged(IDeliveryOrder deliveryOrder)
        {
            Dictionary<string, (string oldValue, string newValue)> changedValues;
            lock (syncLock)
            {
                if (!trackedRides.TryGetValue(deliveryOrder.Id, out var lastValues))
                    return;

                var values = ReadRideData(deliveryOrder);
                // Both dictionaries hold every key of RideDataKeys, so the indexers cannot miss.
                // String != compares content, and null against any text counts as a change.
                // Example: status3pl going from "Created" to "Dispatched", with all other keys
                // equal, gives one entry of ("Created", "Dispatched").
                changedValues = RideDataKeys
                    .Where(key => lastValues[key] != values[key])
                    .ToDictionary(key => key, key => (lastValues[key], values[key]));
                // The new snapshot is stored even when nothing changed, so the next event is
                // compared with the latest values.
                trackedRides[deliveryOrder.Id] = values;
            }

            // Raised outside the lock: handlers stop tracking and edit the order.
            if (changedValues.Count > 0)
                RideExternalDataChanged?.Invoke(this, new RideExternalDataChangedEventArgs(deliveryOrder.Id, changedValues));
        }

        /// <summary>
        /// Reads one value per key through the operation service. ToDictionary needs distinct keys,
        /// which RideDataKeys are.
        /// </summary>
        private Dictionary<string, string> ReadRideData(IDeliveryOrder deliveryOrder) =>
            RideDataKeys.ToDictionary(key => key, key => operationService.TryGetOrderExternalDataByKey(deliveryOrder, key));

        public void Dispose()
        {
            subscription.Dispose();
        }
    }
}
