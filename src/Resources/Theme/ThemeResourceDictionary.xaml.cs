using System.Collections.Generic;
using System.Windows;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Resources.Theme
{
	public sealed partial class ThemeResourceDictionary
	{
		private static readonly Dictionary<object, object> Cache = new Dictionary<object, object>();

		protected override void OnGettingValue(object key, ref object value, out bool canCache)
		{
			if (ThemeManager.IsInDesignModeStatic)
			{
				base.OnGettingValue(key, ref value, out canCache);
				return;
			}

			// WPF never caches these values, so each lookup returns here and ResetCache takes
			// effect.
			canCache = false;

			// Быстро берем из общего кеша
			if (Cache.TryGetValue(key, out value))
				return;

			// Если в данном экземпляре словаря ресурса нет и он не в общем кеше, то ищем в текущей теме
			value = ThemeManager.GetResourceValue((string)key, out var isCacheable);

			if (isCacheable)
				Cache.Add(key, value);
		}

		/// <summary>
		/// Drops every cached value, so later lookups ask ThemeManager again.
		/// </summary>
		public static void ResetCache()
		{
			Cache.Clear();
		}
	}
}
