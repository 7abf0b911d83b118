/*
 * A ListBox that finds the ScrollViewer around its items panel, publishes read-only flags telling
 * whether it can move up, down, left or right, and drives that viewer from up to eight external
 * RepeatButtons. When a panel becomes an items host, a static metadata hook stores that panel in
 * ItemsHostPanel, which marks the cached viewer stale. The viewer is then found lazily by walking
 * up from the panel. Scroll and size events recompute the flags from offset, extent and viewport.
 * Each assigned button gets its IsEnabled bound to the matching flag and its Click wired to a line
 * or page scroll.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Resto.Front.Api.LogisticsConnectorPlugin.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Helpers;

namespace Resto.Front.Api.LogisticsConnectorPlugin.CustomControls
{
    /// <summary>
    /// Список <see cref="ListBox"/>, прокручиваемый внешними кнопками и сообщающий о возможности прокрутки.
    /// </summary>
    public class ScrollableListBox : ListBox, IItemsControl
    {

        /// <summary>
        /// Read-only from outside: EnsureScrollViewerValid writes it through the key and
        /// InvalidateScrollViewer clears it. Because it is a dependency property, templates and
        /// bindings can observe the viewer once it has been found.
        /// </summary>
        private static readonly DependencyPropertyKey ScrollViewerPropertyKey = DependencyPropertyHelper<ScrollableListBox>.RegisterReadOnly(o => o.ScrollViewer);
        public static readonly DependencyProperty ScrollViewerProperty = ScrollViewerPropertyKey.DependencyProperty;

        /// <summary>
        /// The static items-host hook writes this through the public setter. Every write also marks
        /// the cached viewer stale, so the next read of ScrollViewer searches again from the new
        /// panel.
        /// </summary>
        private static readonly DependencyPropertyKey ItemsHostPanelPropertyKey = DependencyPropertyHelper<ScrollableListBox>.RegisterReadOnly(o => o.ItemsHostPanel);
        public static readonly DependencyProperty ItemsHostPanelProperty = ItemsHostPanelPropertyKey.DependencyProperty;

        /// <summary>
        /// The flag keys are protected so subclasses can write through the protected setters, for
        /// example in an override of UpdateCanVerticalScroll. Every flag starts false and stays
        /// false until the first scroll or size event arrives with a viewer present.
        /// </summary>
        protected static readonly DependencyPropertyKey CanScrollUpPropertyKey = DependencyPropertyHelper<ScrollableListBox>.RegisterReadOnly(o => o.CanScrollUp, false);
        public static readonly DependencyProperty CanScrollUpProperty = CanScrollUpPropertyKey.DependencyProperty;

        protected static readonly DependencyPropertyKey CanScrollDownPropertyKey = DependencyPropertyHelper<ScrollableListBox>.RegisterReadOnly(o => o.CanScrollDown, false);
        public static readonly DependencyProperty CanScrollDownProperty = CanScrollDownPropertyKey.DependencyProperty;
        protected static readonly DependencyPropertyKey CanVerticalScrollPropertyKey = DependencyPropertyHelper<ScrollableListBox>.RegisterReadOnly(o => o.CanVerticalScroll, false);
        public static readonly DependencyProperty CanVerticalScrollProperty = CanVerticalScrollPropertyKey.DependencyProperty;

        protected static readonly DependencyPropertyKey CanScrollLeftPropertyKey = DependencyPropertyHelper<ScrollableListBox>.RegisterReadOnly(o => o.CanScrollLeft, false);
        public static readonly DependencyProperty CanScrollLeftProperty = CanScrollLeftPropertyKey.DependencyProperty;

        protected static readonly DependencyPropertyKey CanScrollRightPropertyKey = DependencyPropertyHelper<ScrollableListBox>.RegisterReadOnly(o => o.CanScrollRight, false);
        public static readonly DependencyProperty CanScrollRightProperty = CanScrollRightPropertyKey.DependencyProperty;
        protected static readonly DependencyPropertyKey CanHorizontalScrollPropertyKey = DependencyPropertyHelper<ScrollableListBox>.RegisterReadOnly(o => o.CanHorizontalScroll, false);
        public static readonly DependencyProperty CanHorizontalScrollProperty = CanHorizontalScrollPropertyKey.DependencyProperty;

        /// <summary>
        /// Each element property has a changed callback that unhooks the previous button and hooks
        /// the new one. The default, null, means no button is attached for that action.
        /// </summary>
        public static readonly DependencyProperty ScrollUpElementProperty = DependencyPropertyHelper<ScrollableListBox>.Register(o => o.ScrollUpElement, (RepeatButton)null, OnScrollUpElementChanged);
        public static readonly DependencyProperty ScrollDownElementProperty = DependencyPropertyHelper<ScrollableListBox>.Register(o => o.ScrollDownElement, (RepeatButton)null, OnScrollDownElementChanged);
        public static readonly DependencyProperty ScrollPageUpElementProperty = DependencyPropertyHelper<ScrollableListBox>.Register(o => o.ScrollPageUpElement, (RepeatButton)null, OnScrollPageUpElementChanged);
        public static readonly DependencyProperty ScrollPageDownElementProperty = DependencyPropertyHelper<ScrollableListBox>.Register(o => o.ScrollPageDownElement, (RepeatButton)null, OnScrollPageDownElementChanged);
        public static readonly DependencyProperty ScrollLeftElementProperty = DependencyPropertyHelper<ScrollableListBox>.Register(o => o.ScrollLeftElement, (RepeatButton)null, OnScrollLeftElementChanged);
        public static readonly DependencyProperty ScrollRightElementProperty = DependencyPropertyHelper<ScrollableListBox>.Register(o => o.ScrollRightElement, (RepeatButton)null, OnScrollRightElementChanged);
        public static readonly DependencyProperty ScrollPageLeftElementProperty = DependencyPropertyHelper<ScrollableListBox>.Register(o => o.ScrollPageLeftElement, (RepeatButton)null, OnScrollPageLeftElementChanged);
        public static readonly DependencyProperty ScrollPageRightElementProperty = DependencyPropertyHelper<ScrollableListBox>.Register(o => o.ScrollPageRightElement, (RepeatButton)null, OnScrollPageRightElementChanged);

        static ScrollableListBox()
        {
            // The override is keyed by panel type, not by this control. Any panel of these types
            // in the application therefore reports IsItemsHost changes to
            // OnIsItemsHostPropertyChanged, and the hook then ignores panels whose owner is not an
            // IItemsControl.
            Panel.IsItemsHostProperty.OverrideMetadata(typeof(StackPanel), new FrameworkPropertyMetadata(OnIsItemsHostPropertyChanged));
            Panel.IsItemsHostProperty.OverrideMetadata(typeof(VirtualizingStackPanel), new FrameworkPropertyMetadata(OnIsItemsHostPropertyChanged));
            Panel.IsItemsHostProperty.OverrideMetadata(typeof(VirtualizingWrapPanel), new FrameworkPropertyMetadata(OnIsItemsHostPropertyChanged));
            Panel.IsItemsHostProperty.OverrideMetadata(typeof(VirtualizingPanel), new FrameworkPropertyMetadata(OnIsItemsHostPropertyChanged));
            Panel.IsItemsHostProperty.OverrideMetadata(typeof(UniformGrid), new FrameworkPropertyMetadata(OnIsItemsHostPropertyChanged));
            Panel.IsItemsHostProperty.OverrideMetadata(typeof(WrapPanel), new FrameworkPropertyMetadata(OnIsItemsHostPropertyChanged));
        }
        /// <inheritdoc />        
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            // The SelectedItem binding is detached while the base class updates for the item
            // change. Any selection change the base makes while items are added or removed is then
            // not pushed into the bound source. With no binding, GetBinding returns null and
            // nothing is restored afterwards.
            BindingBase oldBinding = BindingOperations.GetBinding(this, Selector.SelectedItemProperty);
            BindingOperations.ClearBinding(this, Selector.SelectedItemProperty);

            base.OnItemsChanged(e);

            if (oldBinding != null)
            {
                // Re-attaching the same binding object makes SelectedItem take its value from the
                // source again. The bound source, not the base class's reaction to the item
                // change, decides the selection that remains.
                BindingOperations.SetBinding(this, Selector.SelectedItemProperty, oldBinding);
            }
        }
        public ScrollableListBox()
        {
            // PreviewMouseDown runs in the tunnelling phase, before elements inside the list see
            // the press. This lets HandleEvents stop the press early.
            PreviewMouseDown += ScrollableListBox_PreviewMouseDown;
            this.SizeChanged += this.OnSizeChanged;
            // ScrollChanged is the routed event declared at the end of this class, so this handler
            // receives ScrollChanged bubbling up from the ScrollViewer inside the template.
            ScrollChanged += OnScrollChanged;
            // Starts invalid, so the first read of ScrollViewer or the first measure pass searches
            // for the viewer instead of trusting the unset property value.
            IsScrollViewerValid = false;
            // Text search is turned off, so typing while the list has focus does not jump the
            // selection to an item by its text.
            IsTextSearchEnabled = false;
        }


        /// <summary>
        /// Вызывается при изменении размеров элемента.
        /// </summary>
        /// <param name="sender">Элемент.</param>
        /// <param name="e">Аргументы.</param>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A size change alters the viewport, so both directions are recomputed from the
            // current ScrollViewer metrics, once the template has one.
            if (this.ScrollViewer == null)
            {
                // Reading ScrollViewer above may itself run the search if the cache was stale. A
                // null result leaves all six flags at their previous values.
                return;
            }
            this.UpdateCanVerticalScroll(this.ScrollViewer.VerticalOffset, this.ScrollViewer.ExtentHeight, this.ScrollViewer.ViewportHeight);
            this.UpdateCanHorizontalScroll(this.ScrollViewer.HorizontalOffset, this.ScrollViewer.ExtentWidth, this.ScrollViewer.ViewportWidth);
        }

        /// <summary>
        /// Вызывается при изменении метрик скролла.
        /// </summary>
        /// <param name="sender">Элемент.</param>
        /// <param name="e">Аргументы.</param>
        private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The handler is attached to this control, so sender is this instance even when the
            // event starts in a descendant viewer. The arguments already carry that viewer's
            // offset, extent and viewport, so no extra lookup is needed.
            ScrollableListBox scrollableListBox = (ScrollableListBox)sender;
            scrollableListBox.UpdateCanVerticalScroll(e.VerticalOffset, e.ExtentHeight, e.ViewportHeight);
            scrollableListBox.UpdateCanHorizontalScroll(e.HorizontalOffset, e.ExtentWidth, e.ViewportWidth);
        }

        /// <summary>
        /// Обновить значение свойств, описывающих возможность прокрутки списка по вертикали.
        /// </summary>
        /// <param name="verticalOffset">Вертикальное смещение.</param>
        /// <param name="extentHeight">Высота контента.</param>
        /// <param name="viewportHeight">Высота видимой части.</param>
        protected virtual void UpdateCanVerticalScroll(double verticalOffset, double extentHeight, double viewportHeight)
        {
            // Scrolling up is possible whenever the offset is past zero. Example: offset 0, extent
            // 500, viewport 200 gives up false and down true (0 < 300); offset 300 gives up true
            // and down false (300 is not below 300).
            var canScrollUp = DoubleUtil.GreaterThan(verticalOffset, 0);
            // Math.Max covers content shorter than the viewport. Extent 150 and viewport 200 give
            // max(0, -50) = 0, so down is false at offset 0 and the comparison never uses a
            // negative limit.
            var canScrollDown = DoubleUtil.LessThan(verticalOffset, Math.Max(0, extentHeight - viewportHeight));
            this.CanScrollUp = canScrollUp;
            this.CanScrollDown = canScrollDown;
            // The combined flag is true when either direction is open, so a container can hide all
            // vertical buttons when the content fits.
            this.CanVerticalScroll = canScrollUp || canScrollDown;
        }


        /// <summary>
        /// Обновить значение свойств, описывающих возможность прокрутки списка по горизонтали.
        /// </summary>
        /// <param name="horizontalOffset">Горизонтальное смещение.</param>
        /// <param name="extentWidth">Ширина контента.</param>
        /// <param name="viewportWidth">Ширина видимой части.</param>
        private void UpdateCanHorizontalScroll(double horizontalOffset, double extentWidth, double viewportWidth)
        {
            // Same rule as the vertical case, on the X axis. Example: offset 40, extent 800,
            // viewport 300 gives left true and right true (40 < 500); at offset 500 right becomes
            // false.
            var canScrollLeft = DoubleUtil.GreaterThan(horizontalOffset, 0);
            // Clamping at zero keeps right false when the content is narrower than the viewport.
            var canScrollRight = DoubleUtil.LessThan(horizontalOffset, Math.Max(0, extentWidth - viewportWidth));
            this.CanScrollLeft = canScrollLeft;
            this.CanScrollRight = canScrollRight;
            this.CanHorizontalScroll = canScrollLeft || canScrollRight;
        }

        /// <summary>
        /// Позволяет определить, будет ли компонент сам обрабатывать событие мыши, или следует передать его вышетсоящему элементу для обработки.
        /// Если установлено значение <c>true</c>, ScrollableListBox будет сама обрабатывать событие мыши, не для всех поддерживаемых
        /// компонентов.
        /// </summary>
        public bool HandleEvents { get; set; }

        /// <summary>
        /// Допустимость <see cref="ScrollViewerProperty"/>.
        /// </summary>
        private bool IsScrollViewerValid { get; set; }

        /// <summary>
        /// <see cref="ScrollViewer"/> элемента списка.
        /// </summary>
        public ScrollViewer ScrollViewer
        {
            get
            {
                // Lazy lookup: if a new panel or template made the cache stale, the getter walks
                // the visual tree once and stores the result. Every caller then sees either the
                // current viewer or null.
                this.EnsureScrollViewerValid();
                return (ScrollViewer)this.GetValue(ScrollViewerProperty);
            }
        }

        /// <summary>
        /// Панель, размещающая <see cref="ItemsControl"/>.
        /// </summary>
        public Panel ItemsHostPanel
        {
            get { return (Panel)this.GetValue(ItemsHostPanelProperty); }
            set
            {
                // The setter is public so the interface-based hook can use it. It writes through
                // the read-only key and marks the viewer stale, so the next ScrollViewer read
                // searches from this panel.
                this.SetValue(ItemsHostPanelPropertyKey, value);
                IsScrollViewerValid = false;
            }
        }

        private ScrollBar VerticalScrollBar
        {
            get
            {
                // The mouse handler reads this only after checking ScrollViewer for null, relying
                // on short-circuit evaluation. Each read walks the visual tree again; nothing is
                // cached.
                if (VisualTreeHelper.GetChildrenCount(ScrollViewer) == 0)
                {
                    return null;
                }
                // The lookup is positional: the viewer's template root must be a Grid whose second
                // visual child is the vertical ScrollBar. Any other layout, such as a different
                // root type or too few children, yields null rather than an exception.
                Grid firstChildGrid = VisualTreeHelper.GetChild(ScrollViewer, 0) as Grid;
                if (firstChildGrid == null || VisualTreeHelper.GetChildrenCount(firstChildGrid) < 2)
                {
                    return null;
                }
                // The as cast returns null when the child at index 1 is not a ScrollBar, so a
                // template that orders its children differently is treated as having no vertical
                // bar.
                ScrollBar verticalScrollBar = VisualTreeHelper.GetChild(firstChildGrid, 1) as ScrollBar;
                return verticalScrollBar;
            }
        }

        private ScrollBar HorizontalScrollBar
        {
            get
            {
                if (VisualTreeHelper.GetChildrenCount(ScrollViewer) == 0)
                {
                    return null;
                }
                Grid firstChildGrid = VisualTreeHelper.GetChild(ScrollViewer, 0) as Grid;
                // At least three children are required because the horizontal bar is expected at
                // index 2.
                if (firstChildGrid == null || VisualTreeHelper.GetChildrenCount(firstChildGrid) < 3)
                {
                    return null;
                }
                // The horizontal bar is read from the grid position after the vertical one.
                ScrollBar horizontalScrollBar = VisualTreeHelper.GetChild(firstChildGrid, 2) as ScrollBar;
                return horizontalScrollBar;
            }
        }

        /// <summary>
        /// Выполняет перемещение ScrollViewer в верхнюю область элементов.
        /// </summary>
        public void ScrollToTop()
        {
            // Does nothing while no viewer has been found, for example before the template is
            // applied.
            ScrollViewer?.ScrollToTop();
        }

        /// <summary>
        /// Выполняет перемещение ScrollViewer в нижнюю область элементов.
        /// </summary>
        public void ScrollToBottom()
        {
            ScrollViewer?.ScrollToBottom();
        }

        /// <inheritdoc/>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            // Only single selection scrolls automatically; in multiple or extended mode a
            // selection change leaves the scroll position as it is.
            if (SelectionMode == SelectionMode.Single)
            {
                // Runs after the base call, so SelectedItem already holds the new value. Unlike
                // ScrollToSelectedItem, this path does not check SelectedItem for null before
                // passing it on.
                ScrollIntoView(SelectedItem);
            }
        }

        /// <summary>
        /// Выполняет перемещение ScrollViewer в область выбранного элемента.
        /// </summary>
        public void ScrollToSelectedItem()
        {
            // Public counterpart of the automatic scroll in OnSelectionChanged, for callers that
            // want to show the selected item again later. It does nothing when nothing is selected
            // or the mode is not single.
            if (SelectionMode == SelectionMode.Single && SelectedItem != null)
            {
                ScrollIntoView(SelectedItem);
            }
        }

        /// <summary>
        /// Вызывается при клике мыши на компоненте списка.
        /// </summary>
        /// <param name="sender">Элемент.</param>
        /// <param name="e">Аргументы.</param>
        private void ScrollableListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The condition is true unless the pointer is over one of the viewer's own scroll
            // bars. Presses on the bars always pass through, so the bars keep working. Other
            // presses are marked handled only when HandleEvents is set, and handlers further along
            // the route that skip handled events then ignore them.
            if ((ScrollViewer == null || VerticalScrollBar == null || !VerticalScrollBar.IsMouseOver)
                && (ScrollViewer == null || HorizontalScrollBar == null || !HorizontalScrollBar.IsMouseOver))
            {
                if (HandleEvents)
                {
                    e.Handled = true;
                }
            }
        }

        /// <inheritdoc/>
        protected override void OnTemplateChanged(ControlTemplate oldTemplate, ControlTemplate newTemplate)
        {
            base.OnTemplateChanged(oldTemplate, newTemplate);
            // A new template brings a new panel and viewer, so both cached values are dropped. The
            // new panel registers itself through the items-host hook when its IsItemsHost is set.
            InvalidateScrollViewer();
        }

        /// <summary>
        /// Сбросить закэшированные значения <see cref="ScrollViewer"/> и <see cref="ItemsHostPanel"/>.
        /// </summary>
        private void InvalidateScrollViewer()
        {            
            // Clearing through the keys returns both properties to their null defaults, and the
            // flag forces the next ScrollViewer read to search again.
            ClearValue(ScrollViewerPropertyKey);
            ClearValue(ItemsHostPanelPropertyKey);
            IsScrollViewerValid = false;
        }

        /// <inheritdoc/>
        protected override Size MeasureOverride(Size constraint)
        {
            // Children are measured first, so the items presenter has created its panel before the
            // viewer is searched for. This fills the ScrollViewer property during layout even if
            // nothing has read it yet.
            Size measureOverride = base.MeasureOverride(constraint);
            EnsureScrollViewerValid();
            return measureOverride;
        }

        /// <summary>
        /// Гарантирует корректность <see cref="ScrollViewerPropertyKey"/>.
        /// </summary>
        private void EnsureScrollViewerValid()
        {
            // A null result still counts as valid, so a failed search is not repeated on every
            // read. The search runs again only after ItemsHostPanel is set or the template
            // changes.
            if (IsScrollViewerValid)
            {
                return;
            }
            // Setting the read-only property raises change notification, so bindings to
            // ScrollViewer update when the viewer is found.
            SetValue(ScrollViewerPropertyKey, GetScrollViewer());
            IsScrollViewerValid = true;
        }

        /// <summary>
        /// Получить <see cref="ScrollViewer"/>, обрамляющий соответствующую панель.
        /// </summary>
        /// <returns>
        /// <see cref="ScrollViewer"/>, обрамляющий соответствующую панель.
        /// </returns>
        private ScrollViewer GetScrollViewer()
        {
            // Without a host panel there is no start point for the upward walk.
            if (ItemsHostPanel == null)
            {
                return null;
            }
            // Walks parents from the panel up to, but not including, this control, so a
            // ScrollViewer outside the list is never returned. The first match is the one nearest
            // to the panel.
            for (DependencyObject current = ItemsHostPanel; current != this && current != null; current = VisualTreeHelper.GetParent(current))
            {
                // The comparison is on the exact type, so a class derived from ScrollViewer on the
                // path is skipped and the walk continues upward.
                if (current.GetType() == typeof(ScrollViewer))
                {
                    return (ScrollViewer)current;
                }
            }
            // Reached this control or the top of the tree without a match, for example when the
            // template has no ScrollViewer around the panel.
            return null;
        }

        /// <summary>
        /// Вызывается при изменении <see cref="ScrollUpElement"/>.
        /// </summary>
        /// <param name="oldElement">Старый элемент.</param>
        /// <param name="newElement">Новый элемент</param>
        private void OnScrollUpElementChanged(RepeatButton oldElement, RepeatButton newElement)
        {
            // Unhooking the previous button first means a replaced button neither scrolls this
            // list nor keeps following its flag.
            if (oldElement != null)
            {
                oldElement.Click -= ScrollUp;
                BindingOperations.ClearBinding(oldElement, IsEnabledProperty);
            }
            if (newElement != null)
            {
                // A one-way binding to CanScrollUp disables the button at the top edge. A
                // RepeatButton raises Click repeatedly while held, so holding it keeps scrolling
                // line by line.
                Binding binding = CreateBinding("CanScrollUp");
                BindingOperations.SetBinding(newElement, IsEnabledProperty, binding);
                newElement.Click += ScrollUp;
            }
        }

        /// <summary>
        /// Вызывается при изменении <see cref="ScrollDownElement"/>.
        /// </summary>
        /// <param name="oldElement">Старый элемент.</param>
        /// <param name="newElement">Новый элемент</param>
        private void OnScrollDownElementChanged(RepeatButton oldElement, RepeatButton newElement)
        {
            if (oldElement != null)
            {
                oldElement.Click -= ScrollDown;
                BindingOperations.ClearBinding(oldElement, IsEnabledProperty);
            }
            if (newElement != null)
            {
                // Disabled once the offset reaches extent minus viewport, the lower edge computed
                // in UpdateCanVerticalScroll.
                Binding binding = CreateBinding("CanScrollDown");
                BindingOperations.SetBinding(newElement, IsEnabledProperty, binding);
                newElement.Click += ScrollDown;
            }
        }

        /// <summary>
        /// Вызывается при изменении <see cref="ScrollPageUpElement"/>.
        /// </summary>
        /// <param name="oldElement">Старый элемент.</param>
        /// <param name="newElement">Новый элемент</param>
        private void OnScrollPageUpElementChanged(RepeatButton oldElement, RepeatButton newElement)
        {
            if (oldElement != null)
            {
                oldElement.Click -= ScrollPageUp;
                BindingOperations.ClearBinding(oldElement, IsEnabledProperty);
            }
            if (newElement != null)
            {
                // The page button uses the same CanScrollUp flag as the line button, because the
                // same top edge blocks both.
                Binding binding = CreateBinding("CanScrollUp");
                BindingOperations.SetBinding(newElement, IsEnabledProperty, binding);
                newElement.Click += ScrollPageUp;
            }
        }

        /// <summary>
        /// Вызывается при изменении <see cref="ScrollPageDownElement"/>.
        /// </summary>
        /// <param name="oldElement">Старый элемент.</param>
        /// <param name="newElement">Новый элемент</param>
        private void OnScrollPageDownElementChanged(RepeatButton oldElement, RepeatButton newElement)
        {
            if (oldElement != null)
            {
                oldElement.Click -= ScrollPageDown;
                BindingOperations.ClearBinding(oldElement, IsEnabledProperty);
            }
            if (newElement != null)
            {
                // Shares CanScrollDown with the line-down button for the same reason.
                Binding binding = CreateBinding("CanScrollDown");
                BindingOperations.SetBinding(newElement, IsEnabledProperty, binding);
                newElement.Click += ScrollPageDown;
            }
        }

        /// <summary><see cref="PropertyChangedCallback"/>  для <see cref="ScrollUpElement"/>.</summary>
        private static void OnScrollUpElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            // The as casts turn a cleared value into null, which the instance handler treats as no
            // button for that action.
            RepeatButton oldElement = args.OldValue as RepeatButton;
            RepeatButton newElement = args.NewValue as RepeatButton;
            ((ScrollableListBox)d).OnScrollUpElementChanged(oldElement, newElement);
        }

        /// <summary><see cref="PropertyChangedCallback"/>  для <see cref="ScrollDownElement"/>.</summary>
        private static void OnScrollDownElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            RepeatButton oldElement = args.OldValue as RepeatButton;
            RepeatButton newElement = args.NewValue as RepeatButton;
            ((ScrollableListBox)d).OnScrollDownElementChanged(oldElement, newElement);
        }

        /// <summary><see cref="PropertyChangedCallback"/>  для <see cref="ScrollPageUpElement"/>.</summary>
        private static void OnScrollPageUpElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            RepeatButton oldElement = args.OldValue as RepeatButton;
            RepeatButton newElement = args.NewValue as RepeatButton;
            ((ScrollableListBox)d).OnScrollPageUpElementChanged(oldElement, newElement);
        }

        /// <summary><see cref="PropertyChangedCallback"/>  для <see cref="ScrollPageDownElement"/>.</summary>
        private static void OnScrollPageDownElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            RepeatButton oldElement = args.OldValue as RepeatButton;
            RepeatButton newElement = args.NewValue as RepeatButton;
            ((ScrollableListBox)d).OnScrollPageDownElementChanged(oldElement, newElement);
        }

        /// <summary>
        /// Элемент, используемый для прокрутки в вертикальном направлении на одну строку вверх.
        /// </summary>
        public RepeatButton ScrollUpElement
        {
            get
            {
                return (RepeatButton)this.GetValue(ScrollUpElementProperty);
            }
            set
            {
                // Going through SetValue is what triggers OnScrollUpElementChanged, so assigning
                // the button from XAML or code wires it up. Assigning the same button again does
                // not run the callback, because the value has not changed.
                this.SetValue(ScrollUpElementProperty, value);
            }
        }

        /// <summary>
        /// Элемент, используемый для прокрутки в вертикальном направлении на одну строку вниз.
        /// </summary>
        public RepeatButton ScrollDownElement
        {
            get
            {
                return (RepeatButton)this.GetValue(ScrollDownElementProperty);
            }
            set
            {
                this.SetValue(ScrollDownElementProperty, value);
            }
        }

        /// <summary>
        /// Элемент, используемый для прокрутки в вертикальном направлении на страницу вверх.
        /// </summary>
        public RepeatButton ScrollPageUpElement
        {
            get
            {
                return (RepeatButton)this.GetValue(ScrollPageUpElementProperty);
            }
            set
            {
                this.SetValue(ScrollPageUpElementProperty, value);
            }
        }

        /// <summary>
        /// Элемент, используемый для прокрутки в вертикальном направлении на страницу вниз.
        /// </summary>
        public RepeatButton ScrollPageDownElement
        {
            get
            {
                return (RepeatButton)this.GetValue(ScrollPageDownElementProperty);
            }
            set
            {
                this.SetValue(ScrollPageDownElementProperty, value);
            }
        }

        /// <summary>
        /// Horizontal counterpart of the vertical handlers: it wires ScrollLeftElement to LineLeft
        /// and binds the button's IsEnabled to CanScrollLeft.
        /// </summary>
        private void OnScrollLeftElementChanged(RepeatButton oldElement, RepeatButton newElement)
        {
            if (oldElement != null)
            {
                oldElement.Click -= ScrollLeft;
                BindingOperations.ClearBinding(oldElement, IsEnabledProperty);
            }
            if (newElement != null)
            {
                // nameof yields the same kind of path string as the literals in the vertical
                // handlers, and it follows a rename of the property.
                Binding binding = CreateBinding(nameof(CanScrollLeft));
                BindingOperations.SetBinding(newElement, IsEnabledProperty, binding);
                newElement.Click += ScrollLeft;
            }
        }

        private void OnScrollRightElementChanged(RepeatButton oldElement, RepeatButton newElement)
        {
            if (oldElement != null)
            {
                oldElement.Click -= ScrollRight;
                BindingOperations.ClearBinding(oldElement, IsEnabledProperty);
            }
            if (newElement != null)
            {
                Binding binding = CreateBinding(nameof(CanScrollRight));
                BindingOperations.SetBinding(newElement, IsEnabledProperty, binding);
                newElement.Click += ScrollRight;
            }
        }

        private void OnScrollPageLeftElementChanged(RepeatButton oldElement, RepeatButton newElement)
        {
            if (oldElement != null)
            {
                oldElement.Click -= ScrollPageLeft;
                BindingOperations.ClearBinding(oldElement, IsEnabledProperty);
            }
            if (newElement != null)
            {
                // Page-left is enabled by the same CanScrollLeft flag as the line-left button.
                Binding binding = CreateBinding(nameof(CanScrollLeft));
                BindingOperations.SetBinding(newElement, IsEnabledProperty, binding);
                newElement.Click += ScrollPageLeft;
            }
        }

        private void OnScrollPageRightElementChanged(RepeatButton oldElement, RepeatButton newElement)
        {
            if (oldElement != null)
            {
                oldElement.Click -= ScrollPageRight;
                BindingOperations.ClearBinding(oldElement, IsEnabledProperty);
            }
            if (newElement != null)
            {
                // Page-right shares CanScrollRight with the line-right button.
                Binding binding = CreateBinding(nameof(CanScrollRight));
                BindingOperations.SetBinding(newElement, IsEnabledProperty, binding);
                newElement.Click += ScrollPageRight;
            }
        }

        /// <summary>
        /// Static callback registered with ScrollLeftElementProperty. It forwards to the instance
        /// overload of the same name, which takes typed arguments.
        /// </summary>
        private static void OnScrollLeftElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            RepeatButton oldElement = args.OldValue as RepeatButton;
            RepeatButton newElement = args.NewValue as RepeatButton;
            ((ScrollableListBox)d).OnScrollLeftElementChanged(oldElement, newElement);
        }

        private static void OnScrollRightElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            RepeatButton oldElement = args.OldValue as RepeatButton;
            RepeatButton newElement = args.NewValue as RepeatButton;
            ((ScrollableListBox)d).OnScrollRightElementChanged(oldElement, newElement);
        }

        private static void OnScrollPageLeftElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            RepeatButton oldElement = args.OldValue as RepeatButton;
            RepeatButton newElement = args.NewValue as RepeatButton;
            ((ScrollableListBox)d).OnScrollPageLeftElementChanged(oldElement, newElement);
        }

        private static void OnScrollPageRightElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            RepeatButton oldElement = args.OldValue as RepeatButton;
            RepeatButton newElement = args.NewValue as RepeatButton;
            ((ScrollableListBox)d).OnScrollPageRightElementChanged(oldElement, newElement);
        }

        /// <summary>
        /// Setting this property is the only way to attach a line-left button; the remaining
        /// horizontal element properties work the same way for their actions.
        /// </summary>
        public RepeatButton ScrollLeftElement
        {
            get
            {
                return (RepeatButton)this.GetValue(ScrollLeftElementProperty);
            }
            set
            {
                this.SetValue(ScrollLeftElementProperty, value);
            }
        }

        public RepeatButton ScrollRightElement
        {
            get
            {
                return (RepeatButton)this.GetValue(ScrollRightElementProperty);
            }
            set
            {
                this.SetValue(ScrollRightElementProperty, value);
            }
        }

        public RepeatButton ScrollPageLeftElement
        {
            get
            {
                return (RepeatButton)this.GetValue(ScrollPageLeftElementProperty);
            }
            set
            {
                this.SetValue(ScrollPageLeftElementProperty, value);
            }
        }

        public RepeatButton ScrollPageRightElement
        {
            get
            {
                return (RepeatButton)this.GetValue(ScrollPageRightElementProperty);
            }
            set
            {
                this.SetValue(ScrollPageRightElementProperty, value);
            }
        }

        /// <summary>
        /// Возможность проскролить список вверх.
        /// </summary>
        public bool CanScrollUp
        {
            // Outside code can read and bind to the flag, but only this class and subclasses can
            // write it, through the protected setter and the key.
            get { return (bool)this.GetValue(CanScrollUpProperty); }
            protected set { this.SetValue(CanScrollUpPropertyKey, value.ToBoxedBool()); }
        }

        /// <summary>
        /// Возможность проскролить список вниз.
        /// </summary>
        public bool CanScrollDown
        {
            get { return (bool)this.GetValue(CanScrollDownProperty); }
            protected set { this.SetValue(CanScrollDownPropertyKey, value.ToBoxedBool()); }
        }

        /// <summary>
        /// Возможность проскролить список по вертикали.
        /// </summary>
        public bool CanVerticalScroll
        {
            // Set in the same call as CanScrollUp and CanScrollDown, so the three flags always
            // come from one set of metrics.
            get { return (bool)this.GetValue(CanVerticalScrollProperty); }
            protected set { this.SetValue(CanVerticalScrollPropertyKey, value.ToBoxedBool()); }
        }

        /// <summary>
        /// Возможность проскролить список влево.
        /// </summary>
        public bool CanScrollLeft
        {
            get { return (bool)this.GetValue(CanScrollLeftProperty); }
            protected set { this.SetValue(CanScrollLeftPropertyKey, value.ToBoxedBool()); }
        }

        /// <summary>
        /// Возможность проскролить список вправо.
        /// </summary>
        public bool CanScrollRight
        {
            get { return (bool)this.GetValue(CanScrollRightProperty); }
            protected set { this.SetValue(CanScrollRightPropertyKey, value.ToBoxedBool()); }
        }

        /// <summary>
        /// Возможность проскролить список по горизонтали.
        /// </summary>
        public bool CanHorizontalScroll
        {
            // Set together with CanScrollLeft and CanScrollRight in UpdateCanHorizontalScroll.
            get { return (bool)this.GetValue(CanHorizontalScrollProperty); }
            protected set { this.SetValue(CanHorizontalScrollPropertyKey, value.ToBoxedBool()); }
        }

        /// <summary>
        /// Вызывается при прокрутке на одну строку вверх.
        /// </summary>
        /// <param name="sender">Элемент.</param>
        /// <param name="routedEventArgs">Аргументы.</param>
        private void ScrollUp(object sender, RoutedEventArgs routedEventArgs)
        {
            // These handlers are the Click targets of the external buttons. Each calls the viewer
            // directly and does nothing while no viewer has been found. The ScrollChanged event
            // that follows the move then refreshes the flags, and through them the buttons'
            // IsEnabled.
            ScrollViewer?.LineUp();
        }

        /// <summary>
        /// Вызывается при прокрутке на одну строку вниз.
        /// </summary>
        /// <param name="sender">Элемент.</param>
        /// <param name="routedEventArgs">Аргументы.</param>
        private void ScrollDown(object sender, RoutedEventArgs routedEventArgs)
        {
            ScrollViewer?.LineDown();
        }

        /// <summary>
        /// Вызывается при прокрутке на страницу вверх.
        /// </summary>
        /// <param name="sender">Элемент.</param>
        /// <param name="routedEventArgs">Аргументы.</param>
        private void ScrollPageUp(object sender, RoutedEventArgs routedEventArgs)
        {
            // Moves by one viewport height, as ScrollViewer defines a page; the flags are
            // refreshed through ScrollChanged afterwards.
            ScrollViewer?.PageUp();
        }

        /// <summary>
        /// Вызывается при прокрутке на страницу вниз.
        /// </summary>
        /// <param name="sender">Элемент.</param>
        /// <param name="routedEventArgs">Аргументы.</param>
        private void ScrollPageDown(object sender, RoutedEventArgs routedEventArgs)
        {
            ScrollViewer?.PageDown();
        }

        /// <summary>
        /// Вызывается при прокрутке на влево.
        /// </summary>
        /// <param name="sender">Элемент.</param>
        /// <param name="routedEventArgs">Аргументы.</param>
        private void ScrollLeft(object sender, RoutedEventArgs routedEventArgs)
        {
            // Moves by the viewer's own line step to the left.
            ScrollViewer?.LineLeft();
        }

        /// <summary>
        /// Вызывается при прокрутке на вправо.
        /// </summary>
        /// <param name="sender">Элемент.</param>
        /// <param name="routedEventArgs">Аргументы.</param>
        private void ScrollRight(object sender, RoutedEventArgs routedEventArgs)
        {
            ScrollViewer?.LineRight();
        }

        /// <summary>
        /// Вызывается при прокрутке на страницу влево.
        /// </summary>
        /// <param name="sender">Элемент.</param>
        /// <param name="routedEventArgs">Аргументы.</param>
        private void ScrollPageLeft(object sender, RoutedEventArgs routedEventArgs)
        {
            // Moves one viewport width to the left.
            ScrollViewer?.PageLeft();
        }

        /// <summary>
        /// Вызывается при прокрутке на страницу вправо.
        /// </summary>
        /// <param name="sender">Элемент.</param>
        /// <param name="routedEventArgs">Аргументы.</param>
        private void ScrollPageRight(object sender, RoutedEventArgs routedEventArgs)
        {
            ScrollViewer?.PageRight();
        }

        internal static void OnIsItemsHostPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The cast holds because the static constructor overrides the metadata only for Panel
            // types.
            OnIsItemsHostChanged((Panel)d);
        }

        private static void OnIsItemsHostChanged(Panel panel)
        {
            // Only owners implementing IItemsControl are updated; the panels of other
            // ItemsControls pass through unchanged.
            if (!(ItemsControl.GetItemsOwner(panel) is IItemsControl itemsOwner))
            {
                return;
            }
            IItemContainerGenerator generator = itemsOwner.ItemContainerGenerator;
            // The panel is stored only if the owner's own generator answers for it. A panel that
            // maps to a different generator, or an owner with no generator, leaves ItemsHostPanel
            // as it was.
            if (generator != null && generator == generator.GetItemContainerGeneratorForPanel(panel))
            {
                // Goes through the interface setter, which in this class also marks the cached
                // viewer stale.
                itemsOwner.ItemsHostPanel = panel;
            }
        }

        /// <summary>
        /// Создать привязку.
        /// </summary>
        /// <param name="path">Путь к свойству-источнику.</param>
        /// <returns>Созданная привязка.</returns>
        private Binding CreateBinding(string path)
        {
            // The source is this control rather than the DataContext, so a button follows this
            // list's flags wherever it sits in the tree. The binding is one-way because the flags
            // are read-only.
            return new Binding(path)
            {
                Source = this,
                Mode = BindingMode.OneWay
            };
        }
        /// <summary>
        /// The explicit implementation hands the ListBox's generator to the static items-host hook,
        /// which compares it with the panel's generator.
        /// </summary>
        System.Windows.Controls.Primitives.IItemContainerGenerator IItemsControl.ItemContainerGenerator => ItemContainerGenerator;

        /// <summary>
        /// Routing through ScrollViewer.ScrollChangedEvent lets subscribers hear changes from the
        /// viewer inside the template. The constructor relies on this to keep the flags current.
        /// </summary>
        public event ScrollChangedEventHandler ScrollChanged
        {
            add => AddHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent, value);
            remove => RemoveHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent, value);
        }
    }
}
