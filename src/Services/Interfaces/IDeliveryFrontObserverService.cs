using System;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces
{
	/// <summary>
	/// Сервис отслеживания изменений курьера назначенного на доставку в Frontpad.
	/// </summary>
	internal interface IDeliveryFrontObserverService : IDisposable
	{	
		/// <summary>Событие, срабатывающее при изменении статуса доставки.</summary>
		event EventHandler<DeliveryStatusChangedEventArgs>? StatusChanged;
		/// <summary>Событие, срабатывающее при изменении назначения доставки курьера.</summary>
		event EventHandler<DeliveryCourierChangedEventArgs>? CourierChanged;
	}
}

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
	#region EventArgs
	/// <summary>
	/// Raised by DeliveryFrontObserverService when the courier assigned to a delivery differs from
	/// the cached one, including the first time a delivery is seen with a courier.
	/// </summary>
	internal class DeliveryCourierChangedEventArgs : EventArgs
	{
		/// <summary> Идентификатор заказа. </summary>
		public Guid OrderId { get; }
		/// <summary> Идентификатор доставки.</summary>
		public Guid DeliveryId { get; }
		/// <summary>  Номер доставки. </summary>
		public int DeliveryNumber { get; }
		/// <summary>Идентификатор предыдущего курьера (null если курьер не был назначен ранее)</summary>
		public Guid? PreviousCourierId { get; }
		/// <summary> Новый назначенный курьер (null если курьер снят) </summary>
		public IUser? NewCourier { get; }

		/// <summary> Аргументы события владельца (создавшего доставку)</summary>
		/// <remarks>Все значения могут быть <see langword="null"/></remarks>
		public DeliveryCourierChangedEventArgs(
			Guid orderId, 
			Guid deliveryId, 
			int deliveryNumber, 
			Guid? previousCourierId, 
			IUser? newCourier)
		{
			OrderId = orderId;
			DeliveryId = deliveryId;
			DeliveryNumber = deliveryNumber;
			PreviousCourierId = previousCourierId;
			NewCourier = newCourier;
		}
	}

	/// <summary>
	/// Raised only when a delivery's status differs from an already cached status. The first status
	/// seen for a delivery never produces this event.
	/// </summary>
	internal class DeliveryStatusChangedEventArgs : EventArgs
	{
		/// <summary>Заказ на доставку, статус которого изменился.</summary>
		public IDeliveryOrder DeliveryOrder { get; }
		/// <summary>Предыдущий статус доставки.</summary>
		public DeliveryStatus PreviousStatus { get; }
		/// <summary>Текущий статус доставки.</summary>
		public DeliveryStatus CurrentStatus { get; }
		public DeliveryStatusChangedEventArgs(IDeliveryOrder deliveryOrder, DeliveryStatus previousStatus, DeliveryStatus currentStatus)
		{
			DeliveryOrder = deliveryOrder;
			PreviousStatus = previousStatus;
			CurrentStatus = currentStatus;
		}
	}
	#endregion
}
