/*
 * Formats orders for logs and reads the delivery ride status stored as external data on an order.
 */
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.LogisticsConnectorPlugin.Helpers;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Extensions
{
	public static class OrderExtensions
	{
		public static string ToLogString(this IOrder order) => $"#{order.Number} ({order.Id})";

		public static RideStatus? GetRideStatus3pl(this IOrder order, IOperationService operationService)
		{
			// A missing status3pl key yields null instead of a converted status.
			var status = operationService.TryGetOrderExternalDataByKey(order, "status3pl");
			if (status == null)
				return null;

			return RideStatusHelper.ConvertFrom(status);
		}
	}
}
