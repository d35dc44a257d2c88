// Stand-in for the DynamicDataDisplay chart library (Microsoft.Research.DynamicDataDisplay), which no
// package registry serves. It holds only the members that HDBaseTApp's files use, so that the program
// builds; the chart itself is not rendered: ChartPlotter lays out its children like a Grid and LineGraph
// draws nothing. The collections below do their real work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]
[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay.Common")]
[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay.DataSources")]

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// A rectangle in data coordinates.
    /// </summary>
    public struct DataRect
    {
        public DataRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
    }

    /// <summary>
    /// The plotter's visible area.
    /// </summary>
    public class Viewport2D
    {
        public DataRect Visible { get; set; }
    }

    /// <summary>
    /// The chart area. Its graphs are its children.
    /// </summary>
    public class ChartPlotter : Grid
    {
        private readonly Viewport2D m_viewport = new Viewport2D();
        public Viewport2D Viewport { get { return m_viewport; } }
    }

    /// <summary>
    /// One line of the chart: its points and its brush.
    /// </summary>
    public class LineGraph : FrameworkElement
    {
        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register(
            "DataSource", typeof(ObservableDataSource<Point>), typeof(LineGraph));

        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            "Stroke", typeof(Brush), typeof(LineGraph));

        public ObservableDataSource<Point> DataSource
        {
            get { return (ObservableDataSource<Point>)GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }

        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Common
{
    public class ValueChangedEventArgs<T> : EventArgs
    {
        public ValueChangedEventArgs(T previousValue, T currentValue)
        {
            PreviousValue = previousValue;
            CurrentValue = currentValue;
        }

        public T PreviousValue { get; private set; }
        public T CurrentValue { get; private set; }
    }

    /// <summary>
    /// A collection of fixed capacity: once it is full, Add drops the oldest item.
    /// </summary>
    public class RingArray<T> : IEnumerable<T>, INotifyCollectionChanged
    {
        private readonly Queue<T> m_items = new Queue<T>();
        private readonly int m_nCapacity;

        public RingArray(int capacity)
        {
            m_nCapacity = capacity;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public int Count { get { return m_items.Count; } }

        public void Add(T item)
        {
            if (m_items.Count == m_nCapacity)
            {
                m_items.Dequeue();
            }
            m_items.Enqueue(item);
            OnCollectionChanged();
        }

        public void Clear()
        {
            m_items.Clear();
            OnCollectionChanged();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void OnCollectionChanged()
        {
            if (CollectionChanged != null)
            {
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    /// <summary>
    /// Points held in an observable collection.
    /// </summary>
    public class ObservableDataSource<T>
    {
        private readonly ObservableCollection<T> m_collection;

        public ObservableDataSource()
        {
            m_collection = new ObservableCollection<T>();
        }

        public ObservableDataSource(IEnumerable<T> data)
        {
            m_collection = new ObservableCollection<T>(data);
        }

        public ObservableCollection<T> Collection { get { return m_collection; } }
    }
}
