/*
 * Draws a spinning ring of items whose opacity falls off behind a leading item, and advances that
 * lead one step every 100 ms while the control is visible. Each step recolors the items, then
 * renders the items panel into a bitmap stored under that step. Once a bitmap exists for every
 * step, the live panel is hidden and each tick only swaps the cached image. A change of item count
 * or render size clears the cache, so frames are rebuilt from the live panel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Resto.Front.Api.LogisticsConnectorPlugin.Helpers;

namespace Resto.Front.Api.LogisticsConnectorPlugin.CustomControls
{
	[TemplatePart(Name = ItemsPanelName, Type = typeof(Control))]
	[TemplatePart(Name = CachedBitmapName, Type = typeof(Image))]
	public sealed class ProgressRing : Control
	{
		private const string ItemsPanelName = "ItemsPanel";
		private const string CachedBitmapName = "CachedImage";

		/// <summary>
		/// Changing ItemsCount calls UpdateItems, which resizes the item list, restarts at step 0
		/// and drops every cached frame.
		/// </summary>
		public static readonly DependencyProperty ItemsCountProperty = DependencyPropertyHelper<ProgressRing>.Register(p => p.ItemsCount, 18,
			(ProgressRing o, DpChangedEventArgs<int> args) => o.UpdateItems());

		public static readonly DependencyProperty ItemTemplateProperty = DependencyPropertyHelper<ProgressRing>.Register(p => p.ItemTemplate);

		public static readonly DependencyProperty ItemsPanelProperty = DependencyPropertyHelper<ProgressRing>.Register(p => p.ItemsPanel);

		/// <summary>
		/// Ticks every 100 ms at render priority on the dispatcher of the constructing thread and
		/// calls Rotate; UpdateTimer keeps it enabled only while the control is visible.
		/// </summary>
		private readonly DispatcherTimer timer;

		/// <summary>
		/// One snapshot per step, keyed by currentStep; the cache counts as complete only when it
		/// holds ItemsCount entries.
		/// </summary>
		private readonly Dictionary<int, ImageSource> cachedImages = new Dictionary<int, ImageSource>();

		private readonly System.Collections.ObjectModel.ObservableCollection<ProgressRingItem> items;

		private int currentStep;

		private FrameworkElement itemsPanel;

		private Image cachedBitmap;

		/// <summary>
		/// Static, so the DPI read by the first ring that caches a frame is reused by every ring
		/// after it.
		/// </summary>
		private static DpiScale? dpi;

		static ProgressRing()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressRing), new FrameworkPropertyMetadata(typeof(ProgressRing)));
		}

		public ProgressRing()
		{
			items = new System.Collections.ObjectModel.ObservableCollection<ProgressRingItem>();

			timer = new DispatcherTimer(
				TimeSpan.FromMilliseconds(100),
				DispatcherPriority.Render,
				(o, args) => Rotate(),
				Dispatcher.CurrentDispatcher);

			IsVisibleChanged += (o, args) => ((ProgressRing)o).UpdateTimer();

			// Builds the initial items and colors directly, since no property change has yet
			// triggered UpdateItems.
			UpdateItems();
			UpdateTimer();
		}

		public DataTemplate ItemTemplate
		{
			get => (DataTemplate)GetValue(ItemTemplateProperty);
			set => SetValue(ItemTemplateProperty, value);
		}

		public ItemsPanelTemplate ItemsPanel
		{
			get => (ItemsPanelTemplate)GetValue(ItemsPanelProperty);
			set => SetValue(ItemsPanelProperty, value);
		}

		public IReadOnlyList<ProgressRingItem> Items => items;

		public int ItemsCount
		{
			get => (int)GetValue(ItemsCountProperty);
			set => SetValue(ItemsCountProperty, value);
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Either part may be absent from the template; the casts then give null, caching is
			// skipped and only the live panel animates.
			itemsPanel = GetTemplateChild(ItemsPanelName) as FrameworkElement;
			cachedBitmap = GetTemplateChild(CachedBitmapName) as Image;
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			// Snapshots taken at the old size no longer match, so the live panel is shown again
			// and frames are rebuilt.
			ResetCache();
			UpdateColors();
		}

		private void UpdateItems()
		{
			if (ItemsCount == items.Count)
				return;

			ResetCache();
			currentStep = 0;

			// Adds or removes items only at the end until the list length equals ItemsCount.
			while (ItemsCount != items.Count)
			{
				if (ItemsCount > items.Count)
					items.Add(new ProgressRingItem());
				else
					items.RemoveAt(items.Count - 1);
			}

			UpdateColors();
		}

		private void UpdateColors()
		{
			var color = Foreground is SolidColorBrush brush ? brush.Color : Colors.Black;
			var alpha = 0d;
			// With 18 items the step is 255/18, about 14.17; at step 0, item 1 gets alpha 0, item
			// 17 gets 226 and item 0, wrapped round, gets 240, so the item at currentStep is the
			// most opaque.
			var alphaStep = 255d / ItemsCount;

			for (var i = 0; i < ItemsCount; ++i)
			{
				var itemIndex = i + currentStep + 1;

				if (itemIndex >= ItemsCount)
					itemIndex -= ItemsCount;
				
				items[itemIndex].Color = new System.Windows.Media.Color { R = color.R, G = color.G, B = color.B, A = (byte)alpha };
				alpha += alphaStep;
			}

			RenderToCache();
		}

		private void RenderToCache()
		{
			if (itemsPanel == null || cachedBitmap == null)
				return;

			// Snapshot pixel size is the panel size in device-independent units scaled by DPI,
			// e.g. 40 units at 1.5 scale give 60 pixels.
			dpi = dpi ?? VisualTreeHelper.GetDpi(this);
			var width = (int)(itemsPanel.ActualWidth * dpi.Value.DpiScaleX);
			var height = (int)(itemsPanel.ActualHeight * dpi.Value.DpiScaleY);
			
			// Before layout the panel has zero size, so nothing is cached.
			if (width == 0 || height == 0)
				return;

			var target = new System.Windows.Media.Imaging.RenderTargetBitmap(
				width,
				height,
				dpi.Value.PixelsPerInchX,
				dpi.Value.PixelsPerInchY,
				PixelFormats.Pbgra32);

			target.Render(itemsPanel);

			cachedImages[currentStep] = target;

			// Until every step has its own snapshot the live panel stays visible.
			if (cachedImages.Count != ItemsCount)
				return;

			cachedBitmap.Source = target;
			cachedBitmap.Visibility = Visibility.Visible;
			itemsPanel.Visibility = Visibility.Hidden;
		}

		private void ResetCache()
		{
			cachedImages.Clear();

			if (itemsPanel == null || cachedBitmap == null)
				return;

			itemsPanel.Visibility = Visibility.Visible;
			cachedBitmap.Visibility = Visibility.Hidden;
		}

		private void UpdateTimer()
		{
			timer.IsEnabled = IsVisible;
		}

		private void Rotate()
		{
			// While frames are missing, each tick recolors the live items and caches that step;
			// after a full cycle the cached bitmap for the step is shown instead.
			if (cachedImages.Count != ItemsCount)
				UpdateColors();
			else if (cachedBitmap != null)
				cachedBitmap.Source = cachedImages[currentStep];

			currentStep++;

			// Wraps the step back to 0 after the last item.
			if (currentStep >= ItemsCount)
				currentStep = 0;
		}
	}

	public sealed class ProgressRingItem : System.ComponentModel.INotifyPropertyChanged
	{
		private Color color;

		/// <summary>
		/// Raises PropertyChanged only when the color really changes, so bindings in the item
		/// template update once per recolor.
		/// </summary>
		public Color Color
		{
			get => color;

			set
			{
				if (color == value)
					return;

				color = value;
				OnPropertyChanged();
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
	}
}
