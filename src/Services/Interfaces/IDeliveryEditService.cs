using System;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.LogisticsConnectorPlugin.Data;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces
{
	/// <summary>
	/// Сервис для безопасного редактирования обслуживания (DeliveryOrder).
	/// Предоставляет потокобезопасные методы для изменения свойств доставки.
	/// </summary>
	public interface IDeliveryEditService : IDisposable
	{
		/// <summary>Изменяет комментарий доставки на указанный текст 3plInfo.</summary>
		/// <param name="orderId">ID заказа</param>
		/// <param name="_3plInfo">Новый инфо комментарий доставки</param>
		/// <param name="suppressExceptions">Подавлять исключения (true по умолчанию)</param>
		/// <returns>Результат операции</returns>
		DeliveryOperationResult TryChangeDeliveryComment(Guid orderId, string _3plInfo, bool suppressExceptions = true);

		/// <summary>Переводит доставку в статус DELIVERED.</summary>
		/// <inheritdoc cref="TryChangeDeliveryComment" />
		DeliveryOperationResult TrySetDeliveryDelivered(Guid orderId, bool suppressExceptions = true);

		/// <summary>Устанавливает Courier доставки в NULL (снимает назначение курьера).</summary>
		/// <inheritdoc cref="TryChangeDeliveryComment" />
		DeliveryOperationResult TryResetDeliveryCourier(Guid orderId, bool suppressExceptions = true);

		/// <summary> Устанавливает статус и/или текст о проблеме доставки.</summary>
		/// <param name="orderId">ID заказа</param>
		/// <param name="hasProblem">Есть ли проблема</param>
		/// <param name="problemMessage">Текст проблемы (если hasProblem = true)</param>
		/// <param name="suppressExceptions">Подавлять исключения (true по умолчанию)</param>
		DeliveryOperationResult TrySetDeliveryProblem(Guid orderId, bool hasProblem, string problemMessage, bool suppressExceptions = true);

		/// <summary>Убирает текст о проблеме доставки из комментария (проблема была решена).</summary>
		/// <param name="orderId">ID заказа</param>
		/// <param name="problemMessage">Текст проблемы который нужно убрать</param>
		/// <param name="suppressExceptions">Подавлять исключения (true по умолчанию)</param>
		DeliveryOperationResult TryReset3plInfo(Guid orderId, string problemMessage = null, bool suppressExceptions = true);
	}
}
