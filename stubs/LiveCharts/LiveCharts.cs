// Stand-in for LiveCharts.Wpf (not served by any registry): only the members CydeTro calls.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

namespace LiveCharts
{
    /// <summary>The values of one series.</summary>
    public interface IChartValues : System.Collections.IList { }

    /// <summary>An observable list of chart values.</summary>
    public class ChartValues<T> : ObservableCollection<T>, IChartValues { }

    /// <summary>The series shown by one chart.</summary>
    public class SeriesCollection : ObservableCollection<Wpf.Series> { }

    /// <summary>One value of a series as a chart labels it: its value and its share of the chart's total.</summary>
    public class ChartPoint
    {
        public double Y { get; set; }
        public double Participation { get; set; }
    }
}

namespace LiveCharts.Defaults
{
    /// <summary>A single chart value that notifies when it changes.</summary>
    public class ObservableValue : INotifyPropertyChanged
    {
        double value;

        public ObservableValue() { }
        public ObservableValue(double value) { this.value = value; }

        public event PropertyChangedEventHandler PropertyChanged;

        public double Value
        {
            get => value;
            set { this.value = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value))); }
        }
    }
}

namespace LiveCharts.Helpers
{
    // CydeTro only has a using of this namespace.
    internal static class NamespaceMarker { }
}

namespace LiveCharts.Wpf
{
    /// <summary>What every series has: title, values, colours and data labels.</summary>
    public abstract class Series
    {
        public string Title { get; set; }
        public IChartValues Values { get; set; }
        public bool DataLabels { get; set; }
        public Brush Fill { get; set; }
        public Brush Foreground { get; set; }
        public Func<ChartPoint, string> LabelPoint { get; set; }
    }

    /// <summary>A slice of a pie chart.</summary>
    public class PieSeries : Series { }
}
