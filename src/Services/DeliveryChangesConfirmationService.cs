/*
 * Confirms or rejects pending delivery changes through the operation service, starting from either
 * an order id or an already loaded delivery order. The id overloads look the order up and pass it
 * to the order overloads. Those pick the confirm or cancel call on the operation service from the
 * confirmation source, run it with the credentials given (which may be null), and log the outcome.
 * With throwOnError false, a missing order or an exception from the call is logged and the method
 * returns false. With throwOnError true, both reach the caller as exceptions.
 */
using System;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.LogisticsConnectorPlugin.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Models;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
	/// <summary>
	/// Сервис для подтверждения или отмены изменений доставки.
	/// </summary>
	public class DeliveryChangesConfirmationService : IDeliveryChangesConfirmationService
	{
		private readonly IOperationService operationService;
		private readonly ILog log;

		public DeliveryChangesConfirmationService(
			IOperationService operationService,
			ILog log)
		{
			this.operationService = operationService;
			this.log = log;
		}

		/// <summary>Подтверждает изменения доставки в системе iiko</summary>
		public bool ConfirmChanges(Guid orderId, ICredentials? credentials = null, bool throwOnError = false)
		{
			// The public overloads differ only in the confirmation source they pass down;
			// Confirmed selects the confirm call and Rejected selects the cancel call.
			return ExecuteOperation(orderId, DeliveryChangesConfirmationSource.Confirmed, credentials, throwOnError);
		}

		/// <summary>Отменяет изменения доставки в системе iiko</summary>
		public bool CancelChanges(Guid orderId, ICredentials? credentials = null, bool throwOnError = false)
		{
			return ExecuteOperation(orderId, DeliveryChangesConfirmationSource.Rejected, credentials, throwOnError);
		}


		/// <summary>Подтверждает изменения доставки в системе iiko</summary>
		public bool ConfirmChanges(IDeliveryOrder deliveryOrder, ICredentials? credentials = null, bool throwOnError = false)
		{
			return ExecuteOperation(deliveryOrder, DeliveryChangesConfirmationSource.Confirmed, credentials, throwOnError);
		}

		/// <summary>Отменяет изменения доставки в системе iiko</summary>
		public bool CancelChanges(IDeliveryOrder deliveryOrder, ICredentials? credentials = null, bool throwOnError = false)
		{
			return ExecuteOperation(deliveryOrder, DeliveryChangesConfirmationSource.Rejected, credentials, throwOnError);
		}

		/// <summary>
		/// Resolves the id to an order before delegating. An unknown id either throws or logs a
		/// warning and returns false, so the order overload never receives null from this path.
		/// </summary>
		private bool ExecuteOperation(Guid orderId, DeliveryChangesConfirmationSource confirmationSource, ICredentials? credentials, bool throwOnError)
		{
			var deliveryOrder = operationService.TryGetDeliveryOrderById(orderId);
			if(deliveryOrder == null)
			{
				if (throwOnError)
					throw new InvalidOperationException($"Delivery order with id '{orderId}' was not found.");

				log.Warn($"Delivery order with id '{orderId}' was not found. Skipping {confirmationSource} operation.");
				return false;
			}

			return ExecuteOperation(deliveryOrder, confirmationSource, credentials, throwOnError);
		}

		private bool ExecuteOperation(
			IDeliveryOrder deliveryOrder,
			DeliveryChangesConfirmationSource confirmationSource,
			ICredentials? credentials,
			bool throwOnError)
		{
			// Every catch clause has the filter !throwOnError, so when throwOnError is true none
			// of them applies and the original exception reaches the caller unchanged.
			try
			{
				// Выбираем операцию в зависимости от источника подтверждения
				var operation = confirmationSource == DeliveryChangesConfirmationSource.Confirmed
					? (Action<IDeliveryOrder, ICredentials?>)operationService.ConfirmDeliveryChangesAtIiko
					: operationService.CancelDeliveryChangesAtIiko;

				// Both delegates take the order and the credentials exactly as received; the cast
				// on the first branch gives the conditional expression a single delegate type.
				operation(deliveryOrder, credentials);
				// The log text uses the lower-cased enum name, so Confirmed is written as
				// "confirmed" and Rejected as "rejected".
				log.Info($"Delivery order {deliveryOrder.ToLogString()} changes were {confirmationSource.ToString().ToLowerInvariant()}.");
				return true;
			}
			catch (InvalidOperationException ex) when (!throwOnError)
			{
				// Catch clauses are tried in order, so InvalidOperationException (logged as a
				// warning) and FrontApiException (logged as an error) must stay above the general
				// Exception clause to keep their own log levels.
				log.Warn($"Cannot {confirmationSource.ToString().ToLowerInvariant()} changes for delivery order {deliveryOrder.ToLogString()}: {ex.Message}", ex);
				return false;
			}
			catch (FrontApiException ex) when (!throwOnError)
			{
				log.Error($"Failed to {confirmationSource.ToString().ToLowerInvariant()} changes for delivery order {deliveryOrder.ToLogString()}: {ex.Message}.", ex);
				return false;
			}
			catch (Exception ex) when (!throwOnError)
			{
				log.Error($"Unexpected error while trying to {confirmationSource.ToString().ToLowerInvariant()} changes for delivery order {deliveryOrder.ToLogString()}.", ex);
				return false;
			}
		}
	}
}
