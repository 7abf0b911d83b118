/*
 * Maps delivery ride statuses to short Russian labels for display.
 */
using Resto.Front.Api.Data.Brd;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Extensions
{
	internal static class RideStatusExtensions
	{
		internal static string ToUserString(this RideStatus status)
		{
			// Some statuses share a label: WaitingForCourier and CourierSearch both show the
			// courier-search text, and Failed and Error both show the error text.
			switch (status)
			{
				case RideStatus.Created:
					return "Создание";
				case RideStatus.Dispatching:
					return "Отправка";
				case RideStatus.Dispatched:
					return "Заявка создана";
				case RideStatus.Estimating:
					return "Оценка";
				case RideStatus.EstimateError:
					return "Ошибка оценки";
				case RideStatus.ConfirmationRequired:
					return "Ждёт подтв.";
				case RideStatus.WaitingForConfirmation:
					return "Подтверждена";
				case RideStatus.WaitingForCourier:
					return "Поиск курьера";
				case RideStatus.CourierSearch:
					return "Поиск курьера";
				case RideStatus.CourierGoingToOrderOrigin:
					return "Курьер едет";
				case RideStatus.CourierSearchTimeout:
					return "Курьер не найден";
				case RideStatus.CourierComeToOrderOrigin:
					return "Курьер на месте";
				case RideStatus.ReceiptCodeRequired:
					return "Ждёт код забора";
				case RideStatus.WaitingForShipment:
					return "Забрал, везёт";
				case RideStatus.PaymentRequired:
					return "Ждёт оплаты";
				case RideStatus.CourierComeToOrderDestination:
					return "У клиента";
				case RideStatus.CompletionCodeRequired:
					return "Ждёт код доставки";
				case RideStatus.Delivered:
					return "Доставлен";
				case RideStatus.Completed:
					return "Завершён";
				case RideStatus.Returning:
					return "Возврат";
				case RideStatus.ReturningRegistered:
					return "Возврат: на месте";
				case RideStatus.ReturnCodeRequired:
					return "Ждёт код возврата";
				case RideStatus.Returned:
					return "Возвращён";
				case RideStatus.ReturnCompleted:
					return "Возврат завершён";
				case RideStatus.Cancelled:
					return "Отменён";
				case RideStatus.CancelledWithPayment:
					return "Отменён (платно)";
				case RideStatus.CancelledByWarehouseAdministrator:
					return "Отмена курьером";
				case RideStatus.CancelledSoon:
					return "Отменён (без возвр.)";
				case RideStatus.Failed:
					return "Ошибка";
				case RideStatus.Error:
					return "Ошибка";
				default:
					// Any status without its own case falls back to the enum member name, so new
					// values still show something.
					return status.ToString();
			}
		}
	}
}
