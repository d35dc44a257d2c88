/*
 * Shows the monitor chart for a MonitorViewModel and keeps the plot's visible area equal to the
 * rectangle the model computes. The rectangle is applied when the window loads and again on every
 * VisibleChanged from the model. Mouse-wheel zoom is suppressed and the window can be dragged by
 * the left button. RingArrayDataSource is the observable point source the model uses; it drops its
 * oldest item once a set capacity is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Common;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace HDBaseTApp
{
    public partial class MonitorWindow : Window
    {
        MonitorViewModel m_vmMonitor;

        public MonitorWindow(MonitorViewModel viewmodel)
        {
            InitializeComponent();

            // A null argument gets a fresh model, so the window always has one to bind to.
            if (viewmodel == null) m_vmMonitor = new MonitorViewModel();
            else m_vmMonitor = viewmodel;

            // The handler is attached before DataContext is set, so viewport changes from this
            // point on reach the plot.
            m_vmMonitor.VisibleChanged += new EventHandler<ValueChangedEventArgs<DataRect>>(plot_VisibleChanged);

            DataContext = m_vmMonitor;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            plot.Viewport.Visible = m_vmMonitor.ViewportVisible;
        }

        private void plot_VisibleChanged(object sender, ValueChangedEventArgs<DataRect> e)
        {
            plot.Viewport.Visible = e.CurrentValue;
        }

        private void plot_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Handling the preview event stops the wheel from reaching the chart, so the user
            // cannot zoom away from the model's viewport.
            e.Handled = true;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is valid only while the left button is held, which this handler's event
            // guarantees.
            DragMove();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Represenets an ObservableCollection with capacity. If count is reached, first item is removed and last added.
    /// </summary>
    /// <typeparam name="T">Represents datatype of items in collection.</typeparam>
    public class RingArrayDataSource<T> : ObservableDataSource<T>
    {
        public RingArrayDataSource() { }

        public RingArrayDataSource(IEnumerable<T> data)
            : base(data) { }

        /// <summary>
        /// Chaining to this() starts with an empty collection, so any capacity value is accepted
        /// here, including zero or negative values.
        /// </summary>
        public RingArrayDataSource(int capacity)
            : this()
        {
            this.capacity = capacity;
        }

        /// <summary>
        /// A capacity smaller than the initial data is raised to fit it. For example, 30 items with
        /// a capacity of 20 give a capacity of 30, so nothing is dropped at construction.
        /// </summary>
        public RingArrayDataSource(IEnumerable<T> data, int capacity)
            : this(data)
        {
            if (capacity < Collection.Count)
            {
                this.capacity = Collection.Count;
            }
            else
            {
                this.capacity = capacity;
            }
        }

        private int? capacity;
        public int? Capacity
        {
            get { return capacity; }
        }

        public void Add(T item)
        {
            // A null capacity means the collection is unbounded. At capacity, for example with
            // capacity 3 holding [a, b, c], Add(d) removes a and appends d, giving [b, c, d] and
            // raising two collection changes.
            if (!capacity.HasValue || Collection.Count < capacity)
            {
                Collection.Add(item);
            }
            else
            {
                Collection.RemoveAt(0);
                Collection.Add(item);
            }
        }

        public T this[int index]
        {
            get { return Collection[index]; }
            set
            {
                Collection[index] = value;
            }
        }

        public new void Clear()
        {
            Collection.Clear();
        }
    }
}
