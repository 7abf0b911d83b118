using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces
{
    /// <summary>
    /// Сервис отслеживания данных поездки курьера (внешних данных 3pl) у доставок.
    /// </summary>
    internal interface IRideObserverService
    {
        /// <summary>Событие, срабатывающее при изменении данных поездки отслеживаемой доставки.</summary>
        event EventHandler<RideExternalDataChangedEventArgs> RideExternalDataChanged;

        void StartTracking(IDeliveryOrder deliveryOrder);

        void StopTracking(IDeliveryOrder deliveryOrder);

        bool IsTracking(IDeliveryOrder deliveryOrder);
    }
}

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    internal class RideExternalDataChangedEventArgs : EventArgs
    {
        /// <summary> Идентификатор заказа. </summary>
        public Guid OrderId { get; }
        /// <summary> Изменённые ключи внешних данных с прежним и новым значением. </summary>
        public IReadOnlyDictionary<string, (string oldValue, string newValue)> ChangedValues { get; }

        public RideExternalDataChangedEventArgs(Guid orderId, IReadOnlyDictionary<string, (string oldValue, string newValue)> changedValues)
        {
            OrderId = orderId;
            ChangedValues = changedValues;
        }
    }
}
