using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interactivity;

using JetBrains.Annotations;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Behaviors
{
    /// Каждая реализация ScrollViewer'а проверяет старт прокрутки на наличие методов прокрутки (видимости и невидимости ScrollBar'а). Но ScrollBar создаётся в условии...
    /// Условие, которое проверяют внутренние методы невидимости ScrollBar'а, срабатывает, когда внутренний ScrollBar = null, что бывает при создании UI.
    /// Нужно принудительно это создать.
    [PublicAPI]
    public sealed class SurfaceScrollViewerFixBehavior : Behavior<ScrollViewer>
    {
        private static readonly Action<ScrollViewer> SetDummyVerticalScrollBarAction;
        private static readonly Action<ScrollViewer> SetDummyHorizontalScrollBarAction;
        private static readonly Func<ScrollViewer, bool> HasVerticalScrollBarFunc;
        private static readonly Func<ScrollViewer, bool> HasHorizontalScrollBarFunc;

        /// Получение доступа к внутренним полям ScrollBar'ов ScrollViewer'а.
        static SurfaceScrollViewerFixBehavior()
        {
            // The field names are internal to WPF; if either is missing, the type initializer
            // throws and every later use of this class fails with TypeInitializationException.
            var verticalScrollBarFieldInfo = typeof(ScrollViewer).GetField("verticalScrollBar", BindingFlags.Instance | BindingFlags.NonPublic);
            if (verticalScrollBarFieldInfo == null)
            {
                throw new ArgumentNullException(nameof(verticalScrollBarFieldInfo));
            }

            var horizontalScrollBarFieldInfo = typeof(ScrollViewer).GetField("horizontalScrollBar", BindingFlags.Instance | BindingFlags.NonPublic);
            if (horizontalScrollBarFieldInfo == null)
            {
                throw new ArgumentNullException(nameof(horizontalScrollBarFieldInfo));
            }

            // The dummy bar is collapsed so it never shows; only its being non-null matters to the
            // scrolling checks.
            SetDummyVerticalScrollBarAction = x => verticalScrollBarFieldInfo.SetValue(x, new ScrollBar { Visibility = Visibility.Collapsed });
            SetDummyHorizontalScrollBarAction = x => horizontalScrollBarFieldInfo.SetValue(x, new ScrollBar { Visibility = Visibility.Collapsed });
            HasVerticalScrollBarFunc = x => verticalScrollBarFieldInfo.GetValue(x) != null;
            HasHorizontalScrollBarFunc = x => horizontalScrollBarFieldInfo.GetValue(x) != null;
        }

        /// Дополнительная инициализация ScrollViewer.
        /// <param name="d">Элемент, которому добавляется или удаляется поведение.</param>
        /// <param name="e">Данные о событии.</param>
        [UsedImplicitly]
        public static void OnFixScrollBarBugChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The cast assumes the attached property is typed bool.
            if ((bool)e.NewValue)
            {
                Interaction.GetBehaviors(d).Add(new SurfaceScrollViewerFixBehavior());
            }
            else
            {
                // Single throws unless exactly one instance is attached, so true and false must
                // alternate.
                Interaction.GetBehaviors(d).Remove(Interaction.GetBehaviors(d).OfType<SurfaceScrollViewerFixBehavior>().Single());
            }
        }

        /// ctor.
        private SurfaceScrollViewerFixBehavior()
        {
        }

        /// Действие перед подключением поведения.
        protected override void OnAttached()
        {
            base.OnAttached();

            // An element that is already loaded gets no further Loaded event, so initialize at
            // once.
            if (base.AssociatedObject.IsLoaded)
            {
                InitializeScrollViewer();
            }
            else
            {
                base.AssociatedObject.Loaded += this.AssociatedObject_Loaded;
            }
        }

        /// Обработка события загрузки связанного объекта.
        /// <param name="sender">Источник события.</param>
        /// <param name="e">Данные о маршрутизируемом событии.</param>
        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe first so a later reload of the element does not run initialization
            // again.
            this.AssociatedObject.Loaded -= this.AssociatedObject_Loaded;
            InitializeScrollViewer();
        }

        /// Создание скрытых ScrollBar'ов, если они отсутствуют.
        private void InitializeScrollViewer()
        {
            // A bar created by the template is kept; only a missing one is replaced.
            if (!HasVerticalScrollBarFunc(base.AssociatedObject))
            {
                SetDummyVerticalScrollBarAction(base.AssociatedObject);
            }

            if (!HasHorizontalScrollBarFunc(base.AssociatedObject))
            {
                SetDummyHorizontalScrollBarAction(base.AssociatedObject);
            }
        }

        /// Действие при отключении поведения.
        protected override void OnDetaching()
        {
            base.OnDetaching();
            // Covers detaching before the element ever loaded, when the handler is still
            // subscribed.
            base.AssociatedObject.Loaded -= this.AssociatedObject_Loaded;
        }
    }
}
