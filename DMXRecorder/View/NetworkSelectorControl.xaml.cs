/*
 * A WPF control for choosing a network adapter and a port. init subscribes to AdaptersChange. Each
 * change is marshalled to the UI thread, where the combo box is refilled and an adapter is picked
 * by NetworkAdapter.findSuitableFromList using the preferred MAC and IP. Setting Adapter updates
 * the selection. When the MAC, IP, broadcast address or connected state differs, it schedules
 * AdapterChange through a DeferredAction: 5000 ms for an IP-only change on the same MAC, 200 ms
 * otherwise. m_suspendAdapterUpdate separates code-driven selection from user selection, so only
 * the user's picks overwrite the preferred MAC and IP.
 */
using SnappyFiltering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DMXRecorder.Model;
using System.Net.NetworkInformation;
using System.Windows.Threading;


namespace DMXRecorder.View
{
    /// <summary>
    /// Interaction logic for NetworkSelectorControl.xaml
    /// </summary>
    public partial class NetworkSelectorControl : UserControl
    {
        public delegate void PortChangeHandler(int port);
        public delegate void AdapterChangeHandler(NetworkAdapter adapter);

        private string m_preferredMAC = "";
        private string m_preferredIP = "";
        private bool m_allowTheAnyAdapter = false;

        /// <summary>
        /// Set true only while updateSelectedItem changes SelectedItem.
        /// </summary>
        private bool m_suspendAdapterUpdate = false;

        public event PortChangeHandler PortChange;
        public event AdapterChangeHandler AdapterChange;

        public NetworkSelectorControl()
        {
            InitializeComponent();

            portBox.MinValue = 1;
            portBox.MaxValue = 65535;
            portBox.DecimalPlaces = 0;

            defaultLabel.Visibility = Visibility.Collapsed;
            broadcastAddressLabel.Visibility = Visibility.Collapsed;

            portBox.ValueChanged += portBox_ValueChanged;
            networkInterfaceBox.SelectionChanged += networkInterfaceBox_SelectionChanged;

            // fireAdapterChanged runs when the deferred action fires. It turns off the spinner and
            // raises AdapterChange with the adapter current at that moment.
            m_deferredAdapterChangedAction = DeferredAction.Create(fireAdapterChanged);
        }

        /// <summary>
        /// The control has no adapters until this is called, and the first fill happens right away.
        /// </summary>
        public void init(NetworkAdapterManager manager)
        {
            m_manager = manager;
            m_manager.AdaptersChange += m_manager_AdaptersChange;
            updateNetworkAdapter();
        }

        public bool PortVisible
        {
            get
            {
                return portGrid.Visibility == Visibility.Visible;
            }
            set
            {
                portGrid.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool AdapterLabelVisible
        {
            get
            {
                return adapterLabel.Visibility == Visibility.Visible;
            }
            set
            {
                adapterLabel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool BroadcastAddressVisible
        {
            get
            {
                return broadcastAddressLabel.Visibility == Visibility.Visible;
            }
            set
            {
                broadcastAddressLabel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Write-only. Setting it also makes the default label visible.
        /// </summary>
        public int DefaultPort
        {
            set
            {
                defaultLabel.Visibility = Visibility.Visible;
                string label = "default is " + value.ToString();
                defaultLabel.Content = label;
                defaultLabel.ToolTip = label;
            }
        }

        public int Port
        {
            get
            {
                return (int)portBox.Value;
            }
            set
            {
                portBox.Value = value;
                // PortChange is raised on every set, even when the value is unchanged. User edits
                // reach this setter through portBox_ValueChanged.
                if (PortChange != null) PortChange(value);
            }
        }


        public NetworkAdapter Adapter
        {
            get
            {
                return m_curAdapter;
            }
            set
            {
                if (value == null)
                {
                    return;
                }

                // Example: same mac with a new ip gives ipChange true and connectChange false, so
                // a 5000 ms delay. The first assignment, with m_curAdapter null, gives
                // connectChange true and a 200 ms delay. A different mac with equal connected
                // state falls through with a 200 ms delay.
                bool sameMac = m_curAdapter != null && (m_curAdapter.mac == value.mac);
                bool ipChange = sameMac && (m_curAdapter.ip != value.ip || m_curAdapter.broadcastIp != value.broadcastIp);
                bool connectChange = m_curAdapter == null || m_curAdapter.connected != value.connected;

                // On this early return, m_curAdapter keeps the old object even when value is a new
                // instance from a rescan.
                if (sameMac && !ipChange && !connectChange)
                {
                    // nothing important has changed, don't bother firing events,
                    // just update the selected item
                    updateSelectedItem(value);
                    return;
                }

                // NOTE: the device at a particular MAC address could
                // theoretically get a new IP address at any time,
                // so we're going to record the latest IP that was
                // assigned to the device

                m_curAdapter = value;

                // The preferred IP follows the latest address of the preferred MAC, so later
                // rescans can find it again.
                if (m_curAdapter.mac == m_preferredMAC && m_curAdapter.connected)
                {
                    m_preferredIP = m_curAdapter.ip;
                }

                updateSelectedItem(value);

                int delay = (ipChange && !connectChange) ? 5000 : 200;

                // The spinner stays on until the deferred action fires or updateNetworkAdapter
                // resets it.
                adapterRefreshing.IsActive = true;
                m_deferredAdapterChangedAction.Defer(TimeSpan.FromMilliseconds(delay));
            }
        }

        private void fireAdapterChanged()
        {
            adapterRefreshing.IsActive = false;
            if (AdapterChange != null) AdapterChange(m_curAdapter);
        }

        /// <summary>
        /// The flag stops the SelectionChanged handler from treating this programmatic change as
        /// the user's choice.
        /// </summary>
        private void updateSelectedItem(NetworkAdapter adapter)
        {
            m_suspendAdapterUpdate = true;
            networkInterfaceBox.SelectedItem = adapter;

            broadcastAddressLabel.Content = "broadcast to " + adapter.broadcastIp;

            m_suspendAdapterUpdate = false;
        }

        public string PreferredMAC
        {
            set 
            {
                m_preferredMAC = value;
            }
            get
            {
                return m_preferredMAC;
            }
        }

        public string PreferredIP
        {
            set
            {
                m_preferredIP = value;
            }
            get
            {
                return m_preferredIP;
            }
        }

        public bool AllowTheAnyAdapter
        {
            set
            {
                m_allowTheAnyAdapter = value;
            }
            get
            {
                return m_allowTheAnyAdapter;
            }
        }

        /// <summary>
        /// m_manager.NetworkAdapters is a copy, so inserting the any adapter here leaves the
        /// manager's list unchanged. If the chosen adapter is not in the list by Contains, it is
        /// appended so the combo box can show it.
        /// </summary>
        private void updateNetworkAdapter()
        {
            adapterRefreshing.IsActive = false;
            networkInterfaceBox.Items.Clear();

            List<NetworkAdapter> latestAdapters = m_manager.NetworkAdapters;
            if (AllowTheAnyAdapter)
            {
                latestAdapters.Insert(0, m_manager.AnyAdapter);
            }

            NetworkAdapter selectedAdapter = NetworkAdapter.findSuitableFromList(latestAdapters, m_preferredMAC, m_preferredIP);

            if (!latestAdapters.Contains(selectedAdapter))
            {
                latestAdapters.Add(selectedAdapter);
            }

            foreach (NetworkAdapter one in latestAdapters)
            {
                networkInterfaceBox.Items.Add(one);
            }

            Adapter = selectedAdapter;
        }


        void m_manager_AdaptersChange(List<NetworkAdapter> adapters)
        {
            // The manager raises its event from a system thread, so the refill is queued onto this
            // control's dispatcher.
            this.Dispatcher.BeginInvoke(new Action(delegate()
            {
                updateNetworkAdapter();
            }));
        }

        void networkInterfaceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast yields null while Items.Clear empties the selection, and those changes are
            // ignored.
            NetworkAdapter adapter = networkInterfaceBox.SelectedItem as NetworkAdapter;
            if (adapter != null)
            {
                if (!m_suspendAdapterUpdate)
                {
                    // A selection made by the user becomes the preference that later refills look
                    // for.
                    m_preferredMAC = adapter.mac;
                    m_preferredIP = adapter.ip;
                }

                Adapter = adapter;
            }
        }

        void portBox_ValueChanged(NumericEntryControl control)
        {
            Port = (int)portBox.Value;
        }
        
        private NetworkAdapterManager m_manager;
        private NetworkAdapter m_curAdapter;
        private DeferredAction m_deferredAdapterChangedAction;
    }
}
