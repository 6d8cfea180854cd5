// Stand-in for PieSeries of the WPF Toolkit's data visualization (assembly
// System.Windows.Controls.DataVisualization.Toolkit), which is not served here. It draws one
// slice per item of ItemsSource, sized by the property named by DependentValuePath, clockwise
// from 12 o'clock, and when selection is on, a click on a slice selects that item.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls.DataVisualization.Charting
{
    public class PieSeries : FrameworkElement
    {
        private IEnumerable _itemsSource;
        private Collection<ResourceDictionary> _palette;
        private object _selectedItem;

        /// <summary>
        /// Only assigning a new source redraws the slices in this stub; the toolkit's series also
        /// follows an ItemsSource that raises collection-change events, but this stub never watches
        /// it for added or removed items.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                _itemsSource = value;
                _selectedItem = null;
                InvalidateVisual();
            }
        }

        public string DependentValuePath { get; set; }

        /// <summary>
        /// Stored but never read in this stub, so no label is drawn; in the toolkit this path gives
        /// each data point its independent value, which the legend shows.
        /// </summary>
        public string IndependentValuePath { get; set; }

        public bool IsSelectionEnabled { get; set; }

        public event SelectionChangedEventHandler SelectionChanged;

        internal Collection<ResourceDictionary> Palette
        {
            get { return _palette; }
            set
            {
                _palette = value;
                InvalidateVisual();
            }
        }

        private List<KeyValuePair<object, double>> GetPoints()
        {
            var points = new List<KeyValuePair<object, double>>();
            if (_itemsSource == null)
                return points;
            foreach (var item in _itemsSource)
            {
                object value = item;
                if (!string.IsNullOrEmpty(DependentValuePath))
                {
                    foreach (var name in DependentValuePath.Split('.'))
                        value = value?.GetType().GetProperty(name)?.GetValue(value, null);
                }
                var number = value == null ? 0 : Convert.ToDouble(value);
                points.Add(new KeyValuePair<object, double>(item, number > 0 ? number : 0));
            }
            return points;
        }

        private Brush GetSliceBrush(int index)
        {
            if (_palette != null && _palette.Count > 0)
            {
                var style = _palette[index % _palette.Count]["DataPointStyle"] as Style;
                for (; style != null; style = style.BasedOn)
                {
                    var setter = style.Setters.OfType<Setter>().FirstOrDefault(x => x.Property == Control.BackgroundProperty);
                    if (setter != null && setter.Value is Brush)
                        return (Brush)setter.Value;
                }
            }
            return Brushes.Gray;
        }

        private double Radius
        {
            get { return Math.Max(0, Math.Min(ActualWidth, ActualHeight) / 2 - 1); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var points = GetPoints();
            var sum = points.Sum(x => x.Value);
            var radius = Radius;
            if (sum <= 0 || radius <= 0)
                return;

            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            var pen = new Pen(Brushes.White, 1);
            double start = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var sweep = 2 * Math.PI * points[i].Value / sum;
                if (sweep <= 0)
                    continue;
                var brush = GetSliceBrush(i);
                if (sweep >= 2 * Math.PI - 1e-9)
                {
                    drawingContext.DrawEllipse(brush, pen, center, radius, radius);
                }
                else
                {
                    var geometry = new StreamGeometry();
                    using (var context = geometry.Open())
                    {
                        context.BeginFigure(center, true, true);
                        context.LineTo(PointAt(center, radius, start), true, true);
                        context.ArcTo(PointAt(center, radius, start + sweep), new Size(radius, radius), 0,
                            sweep > Math.PI, SweepDirection.Clockwise, true, true);
                    }
                    geometry.Freeze();
                    drawingContext.DrawGeometry(brush, pen, geometry);
                }
                start += sweep;
            }
        }

        private static Point PointAt(Point center, double radius, double angle)
        {
            return new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!IsSelectionEnabled)
                return;

            var position = e.GetPosition(this);
            var dx = position.X - ActualWidth / 2;
            var dy = position.Y - ActualHeight / 2;
            if (Math.Sqrt(dx * dx + dy * dy) > Radius)
                return;

            // Angle clockwise from 12 o'clock, as the slices are drawn.
            var angle = Math.Atan2(dx, -dy);
            if (angle < 0)
                angle += 2 * Math.PI;

            var points = GetPoints();
            var sum = points.Sum(x => x.Value);
            double end = 0;
            foreach (var point in points)
            {
                end += 2 * Math.PI * point.Value / sum;
                if (point.Value > 0 && angle <= end)
                {
                    Select(point.Key);
                    e.Handled = true;
                    return;
                }
            }
        }

        private void Select(object item)
        {
            if (Equals(item, _selectedItem))
                return;
            var removed = _selectedItem == null ? new object[0] : new[] { _selectedItem };
            _selectedItem = item;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, removed, new[] { item }));
        }
    }
}
