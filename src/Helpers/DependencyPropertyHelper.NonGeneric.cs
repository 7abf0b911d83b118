/*
 * Registers WPF dependency properties on owner type TDepObj, taking each property's name from a
 * lambda such as x => x.Title and its value type from TProp. Each overload casts the lambda body
 * to a member access, reads Member.Name, and passes that name with both types to
 * DependencyProperty.Register or RegisterReadOnly with HandleChangesPropertyMetadata. The
 * read-only overloads return the key that the owner needs to set the value.
 */
namespace Resto.Front.Api.LogisticsConnectorPlugin.Helpers
{
	using System;
	using System.Linq.Expressions;
	using System.Windows;
	using Resto.Front.Api.LogisticsConnectorPlugin.Common;

	public static class DependencyPropertyHelper
	{
		/// <summary>
		/// Uses the caller's metadata as given; WPF rejects a second registration of the same name
		/// on the same owner type.
		/// </summary>
		public static DependencyProperty Register<TDepObj, TProp>(
			Expression<Func<TDepObj, TProp>> expression,
			HandleChangesPropertyMetadata metadata) where TDepObj : DependencyObject
		{
			if (expression == null)
			{
				throw new ArgumentNullException("expression");
			}
			if (metadata == null)
			{
				throw new ArgumentNullException("metadata");
			}

			// A body that is not a member access, such as a boxing conversion to object, throws
			// InvalidCastException here; for x => x.A.B the name used is B.
			MemberExpression memberExpression = (MemberExpression)expression.Body;
			return DependencyProperty.Register(
				memberExpression.Member.Name,
				typeof(TProp),
				typeof(TDepObj),
				metadata);
		}

		public static DependencyPropertyKey RegisterReadOnly<TDepObj, TProp>(
			Expression<Func<TDepObj, TProp>> expression,
			TProp defaultValue) where TDepObj : DependencyObject
		{
			if (expression == null)
			{
				throw new ArgumentNullException("expression");
			}
			var memberExpression = (MemberExpression)expression.Body;
			return DependencyProperty.RegisterReadOnly(
				memberExpression.Member.Name,
				typeof(TProp),
				typeof(TDepObj),
				new HandleChangesPropertyMetadata(defaultValue));
		}

		/// <summary>
		/// Same as the overload above, but also attaches a callback that runs when the value
		/// changes.
		/// </summary>
		public static DependencyPropertyKey RegisterReadOnly<TDepObj, TProp>(
			Expression<Func<TDepObj, TProp>> expression,
			TProp defaultValue,
			PropertyChangedCallback propertyChangedCallback) where TDepObj : DependencyObject
		{
			if (expression == null)
			{
				throw new ArgumentNullException("expression");
			}
			var memberExpression = (MemberExpression)expression.Body;
			return DependencyProperty.RegisterReadOnly(
				memberExpression.Member.Name,
				typeof(TProp),
				typeof(TDepObj),
				new HandleChangesPropertyMetadata(defaultValue, propertyChangedCallback));
		}

		/// <summary>
		/// With no metadata given, the default value is that of TProp.
		/// </summary>
		public static DependencyProperty Register<TDepObj, TProp>(
			Expression<Func<TDepObj, TProp>> expression) where TDepObj : DependencyObject
		{
			if (expression == null)
			{
				throw new ArgumentNullException("expression");
			}

			MemberExpression memberExpression = (MemberExpression)expression.Body;
			return DependencyProperty.Register(
				memberExpression.Member.Name,
				typeof(TProp),
				typeof(TDepObj),
				GetDefaultPropertyMetadata<TProp>());
		}

		/// <summary>
		/// Value types get a fresh default instance, for example 0 for int and false for bool, and
		/// reference types get null, matching what WPF expects as a default for the declared type.
		/// </summary>
		private static PropertyMetadata GetDefaultPropertyMetadata<TProp>()
		{
			var type = typeof(TProp);
			return new HandleChangesPropertyMetadata(type.IsValueType ? Activator.CreateInstance(type) : null);
		}
	}
}
