/*
 * Tracks each delivery's courier and delivery status, and raises CourierChanged or StatusChanged
 * when a notification carries a different value from the cached one. The constructor seeds both
 * caches from orders in New or Bill status, then subscribes to delivery order notifications.
 * Inserts and updates are compared against the caches, and removals drop the entries. The handler
 * and Dispose touch the caches under one lock. The constructor seeding runs before the
 * subscription exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.LogisticsConnectorPlugin.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
	internal class DeliveryFrontObserverService : IDeliveryFrontObserverService
	{
		private readonly ILog log;
		private readonly IOperationService operationService;

		public event EventHandler<DeliveryCourierChangedEventArgs>? CourierChanged;
		public event EventHandler<DeliveryStatusChangedEventArgs>? StatusChanged;

		private readonly List<IDisposable> subscriptions = new List<IDisposable>();
		private readonly object syncLock = new object();

		/// <summary>
		/// Both caches are keyed by DeliveryId, not by the order Id; a null courier value means no
		/// courier is assigned.
		/// </summary>
		private readonly Dictionary<Guid, Guid?> courierCache = new Dictionary<Guid, Guid?>();
		private readonly Dictionary<Guid, DeliveryStatus> deliveryStatusCache = new Dictionary<Guid, DeliveryStatus>();


		public DeliveryFrontObserverService(
			IOperationService operationService,
			INotificationService notificationService,
			ILog log)
		{
			this.log = log;
			this.operationService = operationService;

			log.Info("DeliveryFrontObserverService: Initializing...");

			InitializeCache();
			// Seeding happens before subscribing, so every event is compared against the seeded
			// values.
			SubscribeToDeliveryEvents(notificationService);

			log.Info($"{nameof(DeliveryFrontObserverService)}: Initialized. Cached {courierCache.Count} deliveries.");
		}

		private void InitializeCache()
		{
			// Only orders in New or Bill status are seeded; other deliveries enter the caches on
			// their first event.
			foreach (var delivery in operationService
				.GetDeliveryOrders(false)
				.Where(d => d.Status == OrderStatus.New || d.Status == OrderStatus.Bill))
			{
				courierCache[delivery.DeliveryId] = delivery.Courier?.Id;
				deliveryStatusCache[delivery.DeliveryId] = delivery.DeliveryStatus;
			}
		}

		private void SubscribeToDeliveryEvents(INotificationService notificationService)
		{
			var subscription = notificationService.DeliveryOrderChanged.Subscribe(
				args => OnDeliveryOrderChanged(args.Entity, args.EventType));

			subscriptions.Add(subscription);
		}

		private void OnDeliveryOrderChanged(IDeliveryOrder delivery, EntityEventType eventType)
		{
			// The lock serialises handler calls with each other and with Dispose. Event
			// subscribers run inside it, so a subscriber that blocks delays further notifications.
			lock (syncLock)
			{
				switch (eventType)
				{
					case EntityEventType.INSERT:
					case EntityEventType.UPDATE:
						CheckCourierChanged(delivery);
						CheckStatusChanged(delivery);
						break;

					case EntityEventType.REMOVE:
						log.Info($"Delivery {delivery.ToLogString()}: EventType = {eventType}");
						courierCache.Remove(delivery.DeliveryId);
						deliveryStatusCache.Remove(delivery.DeliveryId);
						break;
				}
			}
		}

		private void CheckCourierChanged(IDeliveryOrder delivery)
		{
			var currentCourierId = delivery.Courier?.Id;
			var key = delivery.DeliveryId;

			// For an uncached delivery, TryGetValue yields null. A first-seen delivery with a
			// courier raises CourierChanged with a null previous id. One without a courier raises
			// nothing and is not cached.
			courierCache.TryGetValue(key, out var previousCourierId);

			if (currentCourierId != previousCourierId)
			{
				courierCache[key] = currentCourierId;

				var prevCourierInfo = previousCourierId.HasValue ? previousCourierId.Value.ToString() : "none";
				var currentCourierInfo = delivery.Courier != null
					? $"{delivery.Courier.Name} ({delivery.Courier.Id})"
					: "none";

				log.Info(
					$"Delivery {delivery.ToLogString()}: Courier changed from [{prevCourierInfo}] to [{currentCourierInfo}]");

				CourierChanged?.Invoke(this, new DeliveryCourierChangedEventArgs(
					orderId: delivery.Id,
					deliveryId: delivery.DeliveryId,
					deliveryNumber: delivery.Number,
					previousCourierId: previousCourierId,
					newCourier: delivery.Courier));
			}
		}

		private void CheckStatusChanged(IDeliveryOrder delivery)
		{
			var deliveryId = delivery.DeliveryId;
			var currentStatus = delivery.DeliveryStatus;

			// Unlike the courier check, a first-seen status is only cached, with no event, so the
			// first event for a delivery never reports a status change.
			if (!deliveryStatusCache.TryGetValue(deliveryId, out var storedStatus))
			{
				deliveryStatusCache[deliveryId] = currentStatus;
				return;
			}

			if (storedStatus != currentStatus)
			{
				// The cache is updated before StatusChanged is raised, so a second event with the
				// same status raises nothing.
				deliveryStatusCache[deliveryId] = currentStatus;
				log.Info($"Delivery {delivery.ToLogString()}: DeliveryStatus ({storedStatus} -> {currentStatus})");

				StatusChanged?.Invoke(this, new DeliveryStatusChangedEventArgs(
					deliveryOrder: delivery,
					previousStatus: storedStatus,
					currentStatus: currentStatus));

				// Once a delivery is Closed it is dropped from both caches. A later event for it
				// is treated as first-seen again.
				if (currentStatus == DeliveryStatus.Closed)
				{
					courierCache.Remove(deliveryId);
					deliveryStatusCache.Remove(deliveryId);
				}
			}
		}

		public void Dispose()
		{
			log.Info($"DeliveryFrontObserverService: Disposing...");

			// Subscriptions are disposed outside the lock; the caches are cleared only after any
			// handler already running releases it.
			foreach (var subscription in subscriptions)
			{
				subscription?.Dispose();
			}
			subscriptions.Clear();

			lock (syncLock)
			{
				courierCache.Clear();
				deliveryStatusCache.Clear();
			}

			log.Info($"DeliveryFrontObserverService: Disposed.");
		}
	}
}
