/*
 * Tests whether a value equals any of several candidates, using default equality, or negates that
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Extensions
{
	public static class ObjectExtensions
	{
		/// <summary>
		/// Throws on a null array and otherwise uses Contains with default equality.
		/// </summary>
		public static bool In<T>(this T objectToCompare, params T[] objects)
		{
			if (objects == null)
				throw new ArgumentNullException(nameof(objects));

			return objects.Contains(objectToCompare);
		}

		/// <summary>
		/// The two- and three-candidate overloads compare directly with
		/// EqualityComparer&lt;T&gt;.Default instead of building an array.
		/// </summary>
		public static bool In<T>(this T objectToCompare, T object1, T object2) =>
			EqualityComparer<T>.Default.Equals(objectToCompare, object1) || EqualityComparer<T>.Default.Equals(objectToCompare, object2);

		public static bool In<T>(this T objectToCompare, T object1, T object2, T object3) =>
			EqualityComparer<T>.Default.Equals(objectToCompare, object1) || EqualityComparer<T>.Default.Equals(objectToCompare, object2) || EqualityComparer<T>.Default.Equals(objectToCompare, object3);

		/// <summary>
		/// Each NotIn is the exact negation of the matching In overload, including the null-array
		/// exception.
		/// </summary>
		public static bool NotIn<T>(this T objectToCompare, T object1, T object2) => !objectToCompare.In(object1, object2);
		
		public static bool NotIn<T>(this T objectToCompare, T object1, T object2, T object3) => !objectToCompare.In(object1, object2, object3);

		public static bool NotIn<T>(this T objectToCompare, params T[] objects) => !objectToCompare.In(objects);
	}
}
