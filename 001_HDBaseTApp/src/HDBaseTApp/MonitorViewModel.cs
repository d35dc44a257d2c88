/*
 * Holds the state behind the monitor chart: five series (pairs A to D and video BER), each with a
 * checkbox item and a data source capped at 20 points. Each checkbox item carries a label, a Brush
 * in Tag and a selected flag. Whenever ViewportX changes, the visible rectangle is moved so that
 * its left edge sits at the first X value, keeping its width and height. VisibleChanged is raised
 * with the old and new rectangles before the stored rectangle is replaced. MonitorWindow
 * subscribes to VisibleChanged and copies the new rectangle into its plot.
 */
using System;
using System.Windows;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Common;
using Utility;
using System.Windows.Media;
using System.Collections.Specialized;
using System.Linq;

namespace HDBaseTApp
{
    public class MonitorViewModel : ViewModel
    {
        /// <summary>
        /// The monitor starts hidden until something sets this to Visible.
        /// </summary>
        private Visibility m_visMonitorVisibility = Visibility.Collapsed;
        public Visibility MonitorVisibility
        {
            get { return m_visMonitorVisibility; }
            set
            {
                // Returning early on an equal value stops PropertyChanged from firing when nothing
                // changed. Every setter in this class follows the same pattern.
                if (m_visMonitorVisibility == value) return;
                m_visMonitorVisibility = value;
                OnPropertyChanged("MonitorVisibility");
            }
        }

        private CheckBoxItem m_cbPairAItem;
        public CheckBoxItem PairAItem
        {
            get { return m_cbPairAItem; }
            set
            {
                if (m_cbPairAItem == value) return;
                m_cbPairAItem = value;
                OnPropertyChanged("PairAItem");
            }
        }

        /// <summary>
        /// With a capacity of 20, once 20 points are held each further Add drops the oldest point.
        /// For example, the 21st point evicts the 1st.
        /// </summary>
        private RingArrayDataSource<Point> m_odsMSEPairA = new RingArrayDataSource<Point>(20);
        public RingArrayDataSource<Point> MSEPairA
        {
            get { return m_odsMSEPairA; }
            set
            {
                if (m_odsMSEPairA == value) return;
                m_odsMSEPairA = value;
                OnPropertyChanged("MSEPairA");
            }
        }

        private CheckBoxItem m_cbPairBItem;
        public CheckBoxItem PairBItem
        {
            get { return m_cbPairBItem; }
            set
            {
                if (m_cbPairBItem == value) return;
                m_cbPairBItem = value;
                OnPropertyChanged("PairBItem");
            }
        }

        private RingArrayDataSource<Point> m_odsMSEPairB = new RingArrayDataSource<Point>(20);
        public RingArrayDataSource<Point> MSEPairB
        {
            get { return m_odsMSEPairB; }
            set
            {
                if (m_odsMSEPairB == value) return;
                m_odsMSEPairB = value;
                OnPropertyChanged("MSEPairB");
            }
        }

        private CheckBoxItem m_cbPairCItem;
        public CheckBoxItem PairCItem
        {
            get { return m_cbPairCItem; }
            set
            {
                if (m_cbPairCItem == value) return;
                m_cbPairCItem = value;
                OnPropertyChanged("PairCItem");
            }
        }

        private RingArrayDataSource<Point> m_odsMSEPairC = new RingArrayDataSource<Point>(20);
        public RingArrayDataSource<Point> MSEPairC
        {
            get { return m_odsMSEPairC; }
            set
            {
                if (m_odsMSEPairC == value) return;
                m_odsMSEPairC = value;
                OnPropertyChanged("MSEPairC");
            }
        }

        private CheckBoxItem m_cbPairDItem;
        public CheckBoxItem PairDItem
        {
            get { return m_cbPairDItem; }
            set
            {
                if (m_cbPairDItem == value) return;
                m_cbPairDItem = value;
                OnPropertyChanged("PairDItem");
            }
        }

        private RingArrayDataSource<Point> m_odsMSEPairD = new RingArrayDataSource<Point>(20);
        public RingArrayDataSource<Point> MSEPairD
        {
            get { return m_odsMSEPairD; }
            set
            {
                if (m_odsMSEPairD == value) return;
                m_odsMSEPairD = value;
                OnPropertyChanged("MSEPairD");
            }
        }

        private CheckBoxItem m_cbVideoBERItem;
        public CheckBoxItem VideoBERItem
        {
            get { return m_cbVideoBERItem; }
            set
            {
                if (m_cbVideoBERItem == value) return;
                m_cbVideoBERItem = value;
                OnPropertyChanged("VideoBERItem");
            }
        }

        private RingArrayDataSource<Point> m_odsVideoBER = new RingArrayDataSource<Point>(20);
        public RingArrayDataSource<Point> VideoBER
        {
            get { return m_odsVideoBER; }
            set
            {
                if (m_odsVideoBER == value) return;
                m_odsVideoBER = value;
                OnPropertyChanged("VideoBER");
            }
        }

        /// <summary>
        /// Its CollectionChanged event, hooked up in the constructor, is what moves the visible
        /// rectangle. Only the first element is read to place the left edge.
        /// </summary>
        private RingArray<long> m_arrViewportX = new RingArray<long>(20);
        public RingArray<long> ViewportX { get { return m_arrViewportX; } }

        /// <summary>
        /// DataRect takes the minimum x, minimum y, width and height, so the initial view spans x
        /// from 300 to 6600 and y from 0 to 35.
        /// </summary>
        private DataRect m_rcViewportVisible = new DataRect(300, 0, 6300, 35);
        public DataRect ViewportVisible { get { return m_rcViewportVisible; } }

        /// <summary>
        /// All five items start selected. Each Tag holds the Brush for its series. The collection
        /// handler is attached last, after the items exist.
        /// </summary>
        public MonitorViewModel()
        {
            // init checkbox items
            // A
            PairAItem = new CheckBoxItem();
            PairAItem.Content = "Pair A";
            PairAItem.Tag = Brushes.DarkBlue;
            PairAItem.IsSelected = true;
            // B
            PairBItem = new CheckBoxItem();
            PairBItem.Content = "Pair B";
            PairBItem.Tag = Brushes.DarkGreen;
            PairBItem.IsSelected = true;
            // C
            PairCItem = new CheckBoxItem();
            PairCItem.Content = "Pair C";
            PairCItem.Tag = Brushes.Orange;
            PairCItem.IsSelected = true;
            // D
            PairDItem = new CheckBoxItem();
            PairDItem.Content = "Pair D";
            PairDItem.Tag = Brushes.SaddleBrown;
            PairDItem.IsSelected = true;
            // Video BER
            VideoBERItem = new CheckBoxItem();
            VideoBERItem.Content = "Video BER";
            VideoBERItem.Tag = Brushes.Purple;
            VideoBERItem.IsSelected = true;


            m_arrViewportX.CollectionChanged += new NotifyCollectionChangedEventHandler(OnCollectionChanged);
        }

        /// <summary>
        /// This is a public delegate field, not an event, so assigning it with = replaces every
        /// handler already attached. MonitorWindow adds its handler with +=.
        /// </summary>
        public EventHandler<ValueChangedEventArgs<DataRect>> VisibleChanged;
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // An empty ring falls back to 300, the initial left edge. Otherwise the first element
            // is used: if it is 1200, the next rectangle is (1200, 0, 6300, 35), spanning x from
            // 1200 to 7500.
            long nCurrentViewportX = ViewportX.Count == 0 ? 300 : ViewportX.FirstOrDefault();
            DataRect rcViewportVisible = ViewportVisible;
            DataRect rcNext = new DataRect(nCurrentViewportX, 0, rcViewportVisible.Width, rcViewportVisible.Height);

            if (VisibleChanged != null)
            {
                ValueChangedEventArgs<DataRect> eCurrentViewportRect = new ValueChangedEventArgs<DataRect>(rcViewportVisible, rcNext);
                // Handlers receive a null sender and must read the new rectangle from
                // CurrentValue.
                VisibleChanged(null, eCurrentViewportRect);
            }

            // The stored rectangle is updated only after handlers run, so during the event
            // ViewportVisible still returns the previous rectangle.
            m_rcViewportVisible = rcNext;
        }
    }
}
