/*
 * A user counts as an external courier only when non-null and its public external data has the
 * ecs_service_courier key.
 */
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Extensions
{
	public static class UserExtensions
	{
		public static bool IsExternalCourier(this IUser user)
		{
			return user != null && user.PublicExternalData.ContainsKey("ecs_service_courier");
		}
	}
}
