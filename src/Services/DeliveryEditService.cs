/*
 * Edits delivery orders through the operation service: it changes the comment, sets the delivered
 * status, resets the courier, and sets or clears the problem flag and text. It retries edits that
 * fail because the entity is in use or was modified. Each public Try method wraps a private method
 * in ExecuteOperation, which can turn any exception into a Failed result. The private method looks
 * up the order and hands an edit delegate to InvokeOperation, which runs it and, on an in-use or
 * modified error, stores it by order id. Stored edits are retried from a ten-second timer and from
 * update notifications, and dropped when the order is removed or cannot be found.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Data;
using Resto.Front.Api.LogisticsConnectorPlugin.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Helpers;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
	public class DeliveryEditService : IDeliveryEditService
	{
		private readonly IOperationService operationService;
		private readonly ILog log;

		/// <summary>
		/// Timer due time and period in milliseconds: 10 * 1000 = 10000, so pending edits are first
		/// retried about ten seconds after construction and then about every ten seconds.
		/// </summary>
		private const int RetryTimerInterval = 10 * 1000;

		/// <summary>
		/// Holds at most one pending edit per order id. A newer failed edit for the same order
		/// overwrites the older one, so only the last queued edit is retried. The timer callback
		/// runs on a thread-pool thread while other calls arrive separately, which is why a
		/// concurrent dictionary is used.
		/// </summary>
		private readonly ConcurrentDictionary<Guid, (Action<IDeliveryOrder> operation, string operationName)> nonProcessedOperations = new ConcurrentDictionary<Guid, (Action<IDeliveryOrder>, string)>();

		public DeliveryEditService(IOperationService operationService, INotificationService notificationService, ILog log)
		{
			this.operationService = operationService;
			this.log = log;
			log.Info($"DeliveryEditService: Initializing...");

			// The timer starts before the notification subscription exists. Both are pushed onto
			// the disposables stack, which is initialised as a field before this body runs, so
			// Dispose releases the subscription first and the timer last.
			var retryTimer = new Timer(RetryNonProcessedOperations, null, RetryTimerInterval, RetryTimerInterval);
			disposables.Push(retryTimer);

			disposables.Push(notificationService.DeliveryOrderChanged.Subscribe(args => DeliveryOrderChangedHandler(args.Entity, args.EventType)));

			log.Info($"DeliveryEditService: Initialized.");
		}

		private void DeliveryOrderChangedHandler(IDeliveryOrder deliveryOrder, EntityEventType eventType)
		{
			switch (eventType)
			{
				case EntityEventType.UPDATE:
					// Sleeps half a second on the notifying thread before retrying. This happens
					// for every update event, including updates for orders with nothing pending.
					Thread.Sleep(500);
					TryInvokePendingOperation(deliveryOrder.Id);
					break;
				case EntityEventType.REMOVE:
					// Removal of the order discards its pending edit without running it.
					if (nonProcessedOperations.TryRemove(deliveryOrder.Id, out var tuple))
					{
						var operationName = tuple.operationName;
						log.Info($"Operation '{operationName}' for delivery order {deliveryOrder.Id} was removed from the pending queue due to delivery entity removal.");
					}
					break;
			}
		}

		private void RetryNonProcessedOperations(object state)
		{
			// Takes a snapshot of the pending entries so the loop is not disturbed by entries
			// added or removed meanwhile; each key is then claimed on its own by
			// TryInvokePendingOperation.
			var orders = nonProcessedOperations.ToArray();
			foreach (var pair in orders)
			{
				TryInvokePendingOperation(pair.Key);
			}
		}

		private void TryInvokePendingOperation(Guid orderId)
		{
			// The ContainsKey check only feeds the log: if the key existed but TryRemove fails,
			// another thread claimed the edit first. Because TryRemove is atomic, one caller alone
			// runs a given queued edit.
			var hadPendingOperation = nonProcessedOperations.ContainsKey(orderId);
			if (nonProcessedOperations.TryRemove(orderId, out var pendingOperation))
			{
				var (operation, operationName) = pendingOperation;
				// The order is fetched again so the stored delegate works on current data, for
				// example the comment as it is now, while the values it captured stay the same.
				var deliveryOrder = operationService.TryGetDeliveryOrderById(orderId);
				if (deliveryOrder == null)
				{
					log.Info($"Delivery order with id '{orderId}' was not found and '{operationName}' removed from the pending queue.");
					return;
				}

				try
				{
					log.Info($"Retrying operation '{operationName}' for delivery order {deliveryOrder.ToLogString()}.");
					// If the retry hits the lock again, InvokeOperation re-adds it under the same
					// key and returns Queued; on any other outcome it stays out of the queue.
					var result = InvokeOperation(operation, deliveryOrder, operationName);
					if (result != DeliveryOperationResult.Queued)
					{
						log.Info($"Operation '{operationName}' for delivery order {deliveryOrder.ToLogString()} was removed from the pending queue.");

					}
				}
				catch (Exception)
				{
					// InvokeOperation has already logged and rethrown non-lock errors. Here they
					// are swallowed so the timer callback or notification handler does not receive
					// them, and the edit is not re-queued.
					log.Info($"Operation '{operationName}' for delivery order {deliveryOrder.ToLogString()} was removed from the pending queue.");
				}
			}
			else if (hadPendingOperation)
			{
				log.Info($"Operation for delivery order {orderId} was present in the pending queue, but was taken by another thread before processing.");
			}
		}

		/// <summary>
		/// When operationName is omitted, CallerMemberName fills it with the direct caller's name.
		/// For the private edit methods that is their own name, for example ChangeDeliveryComment.
		/// </summary>
		private DeliveryOperationResult InvokeOperation(Action<IDeliveryOrder> operation, IDeliveryOrder deliveryOrder, [CallerMemberName] string operationName = null)
		{
			if (deliveryOrder == null) throw new ArgumentNullException(nameof(deliveryOrder));
			try
			{
				operation(deliveryOrder);

				return DeliveryOperationResult.Success;
			}
			catch (FrontApiException ex) when (ex is EntityAlreadyInUseException || ex is EntityModifiedException)
			{
				// For an in-use error, the terminal and the user holding the lock are appended to
				// the logged message; a null LockedUser leaves the user name empty.
				var lockInfo = ex is EntityAlreadyInUseException alreadyInUseEx
					? " Locked by: terminal='" + alreadyInUseEx.LockedTerminalName + "', user='" + alreadyInUseEx.LockedUser?.Name + "'"
					: string.Empty;
				log.Error(ex.Message + lockInfo);

				log.Info($"Operation '{operationName}' for delivery order {deliveryOrder.ToLogString()} failed and will be added or replaced in the pending queue for retry.");
				// The indexer adds or replaces, so a second locked edit for the same order
				// replaces the first one in the queue.
				nonProcessedOperations[deliveryOrder.Id] = (operation, operationName);

				return DeliveryOperationResult.Queued;
			}
			catch (Exception exception)
			{
				// Any other error is logged in full and rethrown, so the edit is neither queued
				// nor retried.
				log.Error(exception.ToString());
				throw;
			}
		}

		/// <summary>
		/// With suppressExceptions true, any exception becomes Failed, including the not-found
		/// InvalidOperationException thrown by the private methods. With it false, the exception
		/// propagates. Here operationName is the public method name, for example
		/// TrySetDeliveryDelivered.
		/// </summary>
		private DeliveryOperationResult ExecuteOperation(Func<DeliveryOperationResult> operation, bool suppressExceptions, [CallerMemberName] string operationName = null)
		{
			try
			{
				return operation();
			}
			catch (Exception ex) when(suppressExceptions)
			{
				log.Error($"Operation '{operationName}' failed and exception was suppressed.", ex);

				return DeliveryOperationResult.Failed;
			}
		}

		/// <summary>Изменяет комментарий к доставке на <b>3plInfo</b></summary>
		/// <param name="orderId"></param>
		/// <param name="_3plInfo"></param>
		/// <param name="suppressExceptions"></param>
		public DeliveryOperationResult TryChangeDeliveryComment(Guid orderId, string _3plInfo, bool suppressExceptions = true)
		{
			// Returns Success when the edit ran, Queued when it was deferred for retry, and Failed
			// only when an exception was suppressed.
			return ExecuteOperation(() => ChangeDeliveryComment(orderId, _3plInfo), suppressExceptions);
		}

		/// <summary>Переводит доставку в статус <b>DELIVERED</b></summary>
		/// <param name="orderId"></param>
		/// <param name="suppressExceptions"></param>
		public DeliveryOperationResult TrySetDeliveryDelivered(Guid orderId, bool suppressExceptions = true)
		{
			return ExecuteOperation(() => SetDeliveryDelivered(orderId), suppressExceptions);
		}

		/// <summary>Устанавливает courier = <b>null</b></summary>
		/// <param name="orderId"></param>
		/// <param name="suppressExceptions"></param>
		public DeliveryOperationResult TryResetDeliveryCourier(Guid orderId, bool suppressExceptions = true)
		{
			return ExecuteOperation(() => ResetDeliveryCourier(orderId), suppressExceptions);
		}

		/// <summary>Устанавливает метку и текст о проблеме</summary>
		/// <param name="orderId"></param>
		/// <param name="hasProblem">Есть ли проблема</param>
		/// <param name="problemMessage">Если <b>hasProblem = false -> добавляет сообщение в начало текущего</b></param>
		/// <param name="suppressExceptions"></param>
		public DeliveryOperationResult TrySetDeliveryProblem(Guid orderId, bool hasProblem, string problemMessage, bool suppressExceptions = true)
		{
			return ExecuteOperation(() => SetDeliveryProblem(orderId, hasProblem, problemMessage), suppressExceptions);
		}

		/// <summary>Очищает комментарий о проблеме и текст о проблеме <b>3PL_*</b></summary>
		/// <param name="orderId"></param>
		/// <param name="problemMessage">Если <b>hasProblem = false -> удаляет сообщение из текущего</b></param>
		/// <param name="suppressExceptions"></param>
		public DeliveryOperationResult TryReset3plInfo(Guid orderId, string problemMessage, bool suppressExceptions = true)
		{
			return ExecuteOperation(() => Reset3plInfo(orderId, problemMessage), suppressExceptions);
		}

		/// <summary>Изменяет комментарий к доставке на <b>3plInfo</b></summary>
		/// <param name="orderId"></param>
		/// <param name="_3plInfo"></param>
		private DeliveryOperationResult ChangeDeliveryComment(Guid orderId, string _3plInfo)
		{
			// A missing order throws here, before InvokeOperation, so it is never queued for
			// retry.
			var deliveryOrder = operationService.TryGetDeliveryOrderById(orderId);
			if(deliveryOrder == null) 
				throw new InvalidOperationException($"Delivery order with id '{orderId}' was not found.");
			
			return InvokeOperation(order =>
			{
				log.Info($"Trying to add or replace 3PL info in comment for delivery order {order.ToLogString()}. 3PL info: \"{_3plInfo}\".");
				// The new comment is built from the order's current comment and the 3PL text by
				// DeliveryCommentBuilder, and it is saved with the operation service's default
				// credentials.
				var newCommentText = DeliveryCommentBuilder.AddOrReplaceInfo(order.Comment, _3plInfo);
				var credentials = operationService.GetDefaultCredentials();
				operationService.ChangeDeliveryComment(newCommentText, order, credentials);
				log.Info($"Comment for delivery order {order.ToLogString()} was successfully changed to: \"{newCommentText}\".");
			}, deliveryOrder);
		}

		/// <summary>Переводит доставку в статус <b>DELIVERED</b></summary>
		/// <param name="orderId"></param>
		private DeliveryOperationResult SetDeliveryDelivered(Guid orderId)
		{
			var deliveryOrder = operationService.TryGetDeliveryOrderById(orderId);
			if(deliveryOrder == null) 
				throw new InvalidOperationException($"Delivery order with id '{orderId}' was not found.");

			return InvokeOperation(order =>
			{
				log.Info($"Trying to set delivery status for delivery order {order.ToLogString()} to {DeliveryStatus.Delivered}.");
				var credentials = operationService.GetDefaultCredentials();
				operationService.SetDeliveryDelivered(order, credentials);
				log.Info($"Delivery status for delivery order {order.ToLogString()} was successfully changed to {DeliveryStatus.Delivered}.");
			}, deliveryOrder);
		}

		/// <summary>Устанавливает courier = <b>null</b></summary>
		/// <param name="orderId"></param>
		private DeliveryOperationResult ResetDeliveryCourier(Guid orderId)
		{
			var deliveryOrder = operationService.TryGetDeliveryOrderById(orderId);
			if(deliveryOrder == null) 
				throw new InvalidOperationException($"Delivery order with id '{orderId}' was not found.");

			return InvokeOperation(order =>
			{
				log.Info($"Trying to reset courier for delivery order {order.ToLogString()}.");
				// The courier reset goes through an edit session submitted with default
				// credentials, unlike the comment and delivered-status edits, which call dedicated
				// operation service methods.
				IEditSession editSession = operationService.CreateEditSession();
				editSession.ChangeDeliveryCourier(false, order, null);
				var credentials = operationService.GetDefaultCredentials();
				operationService.SubmitChanges(editSession, credentials);
				log.Info($"Courier for delivery order {order.ToLogString()} was successfully reset.");
			}, deliveryOrder);
		}

		/// <summary>Устанавливает метку и текст о проблеме</summary>
		/// <param name="orderId"></param>
		/// <param name="hasProblem">Есть ли проблема</param>
		/// <param name="problemMessage">Если <b>hasProblem = false -> добавляет сообщение в начало текущего</b></param>
		private DeliveryOperationResult SetDeliveryProblem(Guid orderId, bool hasProblem, string problemMessage)
		{
			var deliveryOrder = operationService.TryGetDeliveryOrderById(orderId);
			if(deliveryOrder == null) 
				throw new InvalidOperationException($"Delivery order with id '{orderId}' was not found.");

			return InvokeOperation(order =>
			{
				log.Info($"Trying to set problem status for delivery order {order.ToLogString()}. Problem message: \"{problemMessage}\".");
				// The problem text is merged into the existing problem comment rather than
				// replacing it.
				var newCommentText = DeliveryCommentBuilder.AddOrReplaceInfo(order.ProblemComment, problemMessage);
				var editSession = operationService.CreateEditSession();
				// With hasProblem true the flag is set. With false it is cleared only when the
				// merged text is empty; otherwise the flag is left as it was. The problem comment
				// is written in every case.
				if (hasProblem)
				{
					editSession.ChangeDeliveryProblemStatus(true, order);
				}
				else if (string.IsNullOrEmpty(newCommentText))
				{
					editSession.ChangeDeliveryProblemStatus(false, order);
				}
				editSession.ChangeDeliveryProblemComment(newCommentText, order);
				var credentials = operationService.GetDefaultCredentials();
				operationService.SubmitChanges(editSession, credentials);
				log.Info($"Problem status for delivery order {order.ToLogString()} was successfully set with message: \"{problemMessage}\".");
			}, deliveryOrder);
		}

		/// <summary>Очищает комментарий о проблеме и текст о проблеме <b>3PL_*</b></summary>
		/// <param name="orderId"></param>
		/// <param name="problemMessage">Если <b>hasProblem = false -> удаляет сообщение из текущего</b></param>
		private DeliveryOperationResult Reset3plInfo(Guid orderId, string problemMessage)
		{
			var deliveryOrder = operationService.TryGetDeliveryOrderById(orderId);
			if(deliveryOrder == null) 
				throw new InvalidOperationException($"Delivery order with id '{orderId}' was not found.");

			return InvokeOperation(order =>
			{
				log.Info($"Trying to remove 3PL comment for problem '{problemMessage}' in the delivery order {order.ToLogString()}.");

				// Removes the given text from the problem comment. If nothing remains, the problem
				// flag is cleared as well, and the comment is written either way.
				var result = DeliveryCommentBuilder.RemoveInfo(order.ProblemComment, problemMessage);

				var editSession = operationService.CreateEditSession();
				if (string.IsNullOrEmpty(result))
				{
					editSession.ChangeDeliveryProblemStatus(false, order);
				}
				editSession.ChangeDeliveryProblemComment(result, order);
				var credentials = operationService.GetDefaultCredentials();
				operationService.SubmitChanges(editSession, credentials);
				log.Info($"3PL comment in the delivery order {order.ToLogString()} was successfully removed for problem '{problemMessage}'.");
			}, deliveryOrder, nameof(Reset3plInfo));
		}

		/// <summary>
		/// Pops until the stack is empty, so each resource is disposed once, in reverse order of
		/// creation. A RemotingException from a resource already closed at plugin shutdown is
		/// ignored; any other exception propagates out of Dispose.
		/// </summary>
		public void Dispose()
		{
			while (disposables.Any())
			{
				var disposable = disposables.Pop();
				try
				{
					disposable.Dispose();
				}
				catch (System.Runtime.Remoting.RemotingException)
				{
					//при остановке плагина - ресурс может быть закрыт
				}
			}
			log.Info($"DeliveryEditService: stopped.");
		}

		/// <summary>
		/// Declared last but initialised before the constructor body runs, which pushes the timer
		/// and the subscription onto it.
		/// </summary>
		private readonly Stack<IDisposable> disposables = new Stack<IDisposable>();
	}
}
