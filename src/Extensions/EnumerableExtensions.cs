/*
 * Splits a sequence into consecutive pages of a fixed size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Extensions
{
	public static class EnumerableExtensions
	{
		public static IEnumerable<IEnumerable<T>> Paginate<T>(this IEnumerable<T> sequence, int itemsOnPage)
		{
			if (sequence == null)
				throw new ArgumentNullException(nameof(sequence));

			if (itemsOnPage <= 0)
				throw new ArgumentOutOfRangeException(nameof(itemsOnPage));

			// Each item goes to page index / itemsOnPage: 7 items with 3 per page give pages 0, 1
			// and 2 holding 3, 3 and 1 items; an empty sequence gives no pages.
			return sequence.Select((p, i) => new { Page = i / itemsOnPage, Item = p }).GroupBy(p => p.Page, p => p.Item);
		}
	}
}
