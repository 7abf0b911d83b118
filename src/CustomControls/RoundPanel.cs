using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Resto.Front.Api.LogisticsConnectorPlugin.Extensions;

namespace Resto.Front.Api.LogisticsConnectorPlugin.CustomControls
{
	public sealed class RoundPanel : Panel
	{
		/// <summary>
		/// The default of -90 degrees puts the first child at the top, because the WPF y axis
		/// points down.
		/// </summary>
		public static readonly DependencyProperty StartAngleProperty = DependencyProperty.Register("StartAngle", typeof(double), typeof(RoundPanel), new PropertyMetadata(-90D));
		
		public static readonly DependencyProperty RotateItemsProperty = DependencyProperty.Register("RotateItems", typeof(bool), typeof(RoundPanel), new PropertyMetadata(true));
		
		public double StartAngle
		{
			get => (double)GetValue(StartAngleProperty);
			set => SetValue(StartAngleProperty, value);
		}
		
		public bool RotateItems
		{
			get => (bool)GetValue(RotateItemsProperty);
			set => SetValue(RotateItemsProperty, value.ToBoxedBool());
		}
		
		protected override Size MeasureOverride(Size availableSize)
		{
			// With N children, centerAngle is π/N and each child sits 2π/N further round the ring.
			// The ring radius k and the child radius r = k·tan(π/N) satisfy k + r = min(width,
			// height) / 2. For example, with 4 children and 100 px, k = 25, r = 25 and each child
			// is 50×50. A single child gives tan(π), a hair below 0, which is taken as 0.
			var centerAngle = Math.PI / InternalChildren.Count;
			var tan = Math.Max(0, Math.Tan(centerAngle));
			var k = Math.Min(availableSize.Width, availableSize.Height) / (2 * (1 + tan));
			var r = k * tan;
			var childSize = new Size(2 * r, 2 * r);
			var angle = StartAngle * Math.PI / 180;
			// r is subtracted because a rect is placed by its top-left corner and children are
			// centered on the ring.
			var center = new Vector(availableSize.Width / 2 - r, availableSize.Height / 2 - r);

			foreach (UIElement element in InternalChildren)
			{
				var offset = new Vector(k * Math.Cos(angle), k * Math.Sin(angle));
				var location = center + offset;
				var rect = new Rect(new Point(location.X, location.Y), childSize);
				element.Measure(rect.Size);
				angle += 2 * centerAngle;
			}

			return base.MeasureOverride(availableSize);
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			var centerAngle = Math.PI / InternalChildren.Count;
			var tan = Math.Max(0, Math.Tan(centerAngle));
			var k = Math.Min(finalSize.Width, finalSize.Height) / (2 * (1 + tan));
			var r = k * tan;
			var childSize = new Size(2 * r, 2 * r);
			var angle = StartAngle * Math.PI / 180;
			var center = new Vector(finalSize.Width / 2 - r, finalSize.Height / 2 - r);

			foreach (UIElement element in InternalChildren)
			{
				var offset = new Vector(k * Math.Cos(angle), k * Math.Sin(angle));
				var location = center + offset;
				var rect = new Rect(new Point(location.X, location.Y), childSize);
				element.Arrange(rect);
				
				if (RotateItems)
				{
					// Turns each child about its own center to match its angle on the ring,
					// converted to degrees.
					element.RenderTransform = new RotateTransform(angle * 180 / Math.PI);
					element.RenderTransformOrigin = new Point(0.5, 0.5);
				}

				angle += 2 * centerAngle;
			}

			return base.ArrangeOverride(finalSize);
		}
	}
}
