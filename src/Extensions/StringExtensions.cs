/*
 * Adds string tests and joining as extension methods.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Extensions
{
	public static class StringExtensions
	{
		/// <summary>
		/// Whitespace-only strings count as empty here, so " " returns true.
		/// </summary>
		public static bool IsNullOrEmpty(this string value) => String.IsNullOrWhiteSpace(value);
		
		public static string Join(this IEnumerable<string> items, string separator)
		{
			// A null separator throws before String.Join is reached.
			if (separator == null)
				throw new ArgumentNullException(nameof(separator));

			return String.Join(separator, items);
		}
	}
}
