using System;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces
{
	/// <summary>
	/// Сервис для подтверждения или отмены изменений доставки.
	/// </summary>
	public interface IDeliveryChangesConfirmationService
	{
		/// <summary>Подтверждает изменения доставки по идентификатору заказа.</summary>
		/// <param name="orderId">Идентификатор заказа.</param>
		/// <param name="credentials">Учётные данные для выполнения операции.</param>
		/// <param name="throwOnError">Если false — ошибка будет залогирована и возвращён false.</param>
		/// <returns>True, если операция выполнена успешно, иначе false.</returns>
		bool ConfirmChanges(Guid orderId, ICredentials? credentials = null, bool throwOnError = false);

		/// <summary>Отменяет изменения доставки по идентификатору заказа.</summary>
		/// <param name="orderId">Идентификатор заказа.</param>
		/// <param name="credentials">Учётные данные для выполнения операции.</param>
		/// <param name="throwOnError">Если false — ошибка будет залогирована и возвращён false.</param>
		/// <returns>True, если операция выполнена успешно, иначе false.</returns>
		bool CancelChanges(Guid orderId, ICredentials? credentials = null, bool throwOnError = false);

		/// <summary>Подтверждает изменения доставки.</summary>
		/// <param name="deliveryOrder">Заказ на доставку.</param>
		/// <param name="credentials">Учётные данные для выполнения операции.</param>
		/// <param name="throwOnError">Если false — ошибка будет залогирована и возвращён false.</param>
		/// <returns>True, если операция выполнена успешно, иначе false.</returns>
		bool ConfirmChanges(IDeliveryOrder deliveryOrder, ICredentials? credentials = null, bool throwOnError = false);

		/// <summary>Отменяет изменения доставки.</summary>
		/// <param name="deliveryOrder">Заказ на доставку.</param>
		/// <param name="credentials">Учётные данные для выполнения операции.</param>
		/// <param name="throwOnError">Если false — ошибка будет залогирована и возвращён false.</param>
		/// <returns>True, если операция выполнена успешно, иначе false.</returns>
		bool CancelChanges(IDeliveryOrder deliveryOrder, ICredentials? credentials = null, bool throwOnError = false);
	}
}
