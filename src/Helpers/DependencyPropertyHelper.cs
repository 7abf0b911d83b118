/*
 * Registers WPF dependency properties from a lambda that names the property, such as x => x.Foo,
 * instead of a string. Every Register overload ends in the first one, which passes the lambda and
 * a HandleChangesPropertyMetadata to the non-generic DependencyPropertyHelper. The
 * DpChangedEventArgs types repackage WPF change arguments. The generic one gives callbacks typed
 * old and new values.
 */
using Resto.Front.Api.LogisticsConnectorPlugin.Common;
using System;
using System.Linq.Expressions;
using System.Windows;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Helpers
{
    /// <summary>
    /// Copies the old value, new value and property from WPF's struct arguments into a class that
    /// can be passed as EventArgs.
    /// </summary>
    public class DpChangedEventArgs : EventArgs
    {
        public object OldValueUntyped { get; private set; }
        public object NewValueUntyped { get; private set; }
        public DependencyProperty Property { get; private set; }

        public DpChangedEventArgs(DependencyPropertyChangedEventArgs baseArgs)
        {
            OldValueUntyped = baseArgs.OldValue;
            NewValueUntyped = baseArgs.NewValue;
            Property = baseArgs.Property;
        }
    }

    /// <summary>
    /// The casts assume the property really holds values of TProp.
    /// </summary>
    public sealed class DpChangedEventArgs<TProp> : DpChangedEventArgs
    {
        public TProp OldValue { get; private set; }
        public TProp NewValue { get; private set; }

        public DpChangedEventArgs(DependencyPropertyChangedEventArgs baseArgs)
            : base(baseArgs)
        {
            OldValue = (TProp)baseArgs.OldValue;
            NewValue = (TProp)baseArgs.NewValue;
        }
    }

    /// <summary>
    /// TDepObj fixes the owner type, so each call names only the property and its type.
    /// </summary>
    public static class DependencyPropertyHelper<TDepObj> where TDepObj : DependencyObject
    {
        public static DependencyProperty Register<TProp>(Expression<Func<TDepObj, TProp>> expression, HandleChangesPropertyMetadata metadata)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));
            if (metadata == null)
                throw new ArgumentNullException(nameof(metadata));

            // Forwards to the non-generic DependencyPropertyHelper class, which has the same name
            // but no type parameter.
            return DependencyPropertyHelper.Register(expression, metadata);
        }
        /// <summary>
        /// The expression is null-checked in the overload this calls.
        /// </summary>
        public static DependencyProperty Register<TProp>(Expression<Func<TDepObj, TProp>> expression, TProp defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            return Register(expression, new HandleChangesPropertyMetadata(defaultValue, propertyChangedCallback));
        }
        public static DependencyProperty Register<TProp>(Expression<Func<TDepObj, TProp>> expression)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));

            return DependencyPropertyHelper.Register(expression);
        }
        public static DependencyProperty Register<TProp>(Expression<Func<TDepObj, TProp>> expression, TProp defaultValue, Action<TDepObj, DpChangedEventArgs<TProp>> propertyChangedCallback)
        {
            // A null callback is rejected here. Otherwise it would only fail inside the lambda on
            // the first value change.
            if (propertyChangedCallback == null)
                throw new ArgumentNullException(nameof(propertyChangedCallback));

            // On each change, casts the sender to TDepObj and wraps the WPF arguments as
            // DpChangedEventArgs<TProp> before calling the typed callback.
            var callback = new PropertyChangedCallback((o, e) => propertyChangedCallback((TDepObj)o, new DpChangedEventArgs<TProp>(e)));
            return Register(expression, new HandleChangesPropertyMetadata(defaultValue, callback));
        }
        public static DependencyPropertyKey RegisterReadOnly<TProp>(Expression<Func<TDepObj, TProp>> expression)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));
            // The property name is taken from the lambda body. For x => x.IsBusy it registers
            // "IsBusy" with type TProp on TDepObj. Any body that is not a direct member access
            // fails the MemberExpression cast.
            return DependencyProperty.RegisterReadOnly(((MemberExpression)expression.Body).Member.Name, typeof(TProp), typeof(TDepObj), new PropertyMetadata());
        }
        public static DependencyPropertyKey RegisterReadOnly<TProp>(Expression<Func<TDepObj, TProp>> expression, TProp defaultValue)
        {
            // Default-value overloads go to the non-generic helper with no local null check.
            return DependencyPropertyHelper.RegisterReadOnly(expression, defaultValue);
        }
        public static DependencyPropertyKey RegisterReadOnly<TProp>(Expression<Func<TDepObj, TProp>> expression, TProp defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            return DependencyPropertyHelper.RegisterReadOnly(expression, defaultValue, propertyChangedCallback);
        }
    }
}
