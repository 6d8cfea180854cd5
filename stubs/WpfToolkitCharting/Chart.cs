// Stand-in for Chart of the WPF Toolkit's data visualization (assembly
// System.Windows.Controls.DataVisualization.Toolkit), which is not served here. It holds the
// series the dashboard adds and hands them its palette; each series draws itself.
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace System.Windows.Controls.DataVisualization.Charting
{
    public class Chart : Grid
    {
        private Collection<ResourceDictionary> _palette;

        public Chart()
        {
            Series = new ObservableCollection<PieSeries>();
            Series.CollectionChanged += OnSeriesChanged;
        }

        public ObservableCollection<PieSeries> Series { get; private set; }

        /// <summary>
        /// One dictionary per data point, taken in turn; each holds a "DataPointStyle" whose
        /// Background fills the slice.
        /// </summary>
        public Collection<ResourceDictionary> Palette
        {
            get { return _palette; }
            set
            {
                _palette = value;
                foreach (var series in Series)
                    series.Palette = value;
            }
        }

        private void OnSeriesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Children.Clear();
            foreach (var series in Series)
            {
                series.Palette = _palette;
                Children.Add(series);
            }
        }
    }
}
