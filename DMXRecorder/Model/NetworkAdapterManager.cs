/*
 * Keeps a list of the computer's IPv4 network adapters, with a fixed loopback entry always placed
 * first and a separate "any adapter" entry kept aside for callers that ask for it. The constructor
 * builds both fixed entries and subscribes to the system's network change events. Each event runs
 * scanForAdapters, which rebuilds the list under m_adaptersLock, inserts the loopback entry at
 * index 0 and raises AdaptersChange with the new list. Until the first scan, NetworkAdapters
 * returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;


namespace DMXRecorder.Model
{
    public class NetworkAdapterManager
    {
        public NetworkAdapterManager()
        {
            // The loopback entry's mac holds the loopback address text rather than a hardware
            // address. The selector control compares adapters by this field.
            m_defaultNetworkAdapter = new NetworkAdapter();
            m_defaultNetworkAdapter.ip = "127.0.0.1";
            m_defaultNetworkAdapter.ipBytes = new byte[] { 127, 0, 0, 1 };

            m_defaultNetworkAdapter.mac = "127.0.0.1";
            m_defaultNetworkAdapter.macBytes = new byte[] { 127, 0, 0, 1 };

            m_defaultNetworkAdapter.mask = "255.255.255.255";
            m_defaultNetworkAdapter.maskBytes = new byte[] { 255, 255, 255, 255 };

            m_defaultNetworkAdapter.broadcastIp = "255.255.255.255";
            m_defaultNetworkAdapter.type = NetworkInterfaceType.Loopback;
            m_defaultNetworkAdapter.name = "Inside this computer only";

            // The any entry is built once here and never added to m_adapters, so scans never list
            // it. The selector control inserts it itself when allowed.
            defineTheAnyAdapter();

            // These events can be raised on system threads, which is why scanForAdapters takes a
            // lock.
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        }

        /// <summary>
        /// Only this entry gets connected set to true here. Neither the loopback entry nor scanned
        /// entries set connected.
        /// </summary>
        private void defineTheAnyAdapter()
        {
            m_anyNetworkAdapter = new NetworkAdapter();
            m_anyNetworkAdapter.ip = "0.0.0.0";
            m_anyNetworkAdapter.connected = true;
            m_anyNetworkAdapter.ipBytes = new byte[4];

            m_anyNetworkAdapter.mac = "0.0.0.0";
            m_anyNetworkAdapter.macBytes = new byte[4];

            m_anyNetworkAdapter.mask = "255.255.255.255";
            m_anyNetworkAdapter.maskBytes = new byte[] { 255, 255, 255, 255 };

            m_anyNetworkAdapter.broadcastIp = "255.255.255.255";
            m_anyNetworkAdapter.type = NetworkInterfaceType.Ethernet;
            m_anyNetworkAdapter.name = "Any network adapters";
        }

        /// <summary>
        /// Each scan replaces this list with a new one rather than editing it in place. All reads
        /// and the swap happen under m_adaptersLock.
        /// </summary>
        private List<NetworkAdapter> m_adapters = new List<NetworkAdapter>();
        private object m_adaptersLock = new object();

        private NetworkAdapter m_defaultNetworkAdapter;
        private NetworkAdapter m_anyNetworkAdapter;

        public event AdaptersChangeHandler AdaptersChange;

        /// <summary>
        /// The event is raised outside the lock and passes the live list that m_adapters now holds,
        /// not a copy.
        /// </summary>
        public void scanForAdapters()
        {
            List<NetworkAdapter> adapters;
            // Rescans can run at once on system threads; each one swaps and fills its list alone.
            lock (m_adaptersLock)
            {
                collectNetworkInterfaceInformation();
                // The insert goes into the list the scan just built, so the loopback entry appears
                // exactly once per scan.
                m_adapters.Insert(0, m_defaultNetworkAdapter);
                adapters = m_adapters;
            }
            
            if (AdaptersChange != null)
            {
                AdaptersChange(adapters);
            }
        }

        public List<NetworkAdapter> NetworkAdapters
        {
            get
            {
                lock (m_adaptersLock)
                {
                    // Callers get a copy taken under the lock, so inserting into it, as the
                    // selector control does, leaves this list untouched.
                    return new List<NetworkAdapter>(m_adapters);
                }
            }
        }

        public NetworkAdapter LoopbackAdapter
        {
            get
            {
                return m_defaultNetworkAdapter;
            }
        }

        public NetworkAdapter AnyAdapter
        {
            get
            {
                return m_anyNetworkAdapter;
            }
        }

        private void collectNetworkInterfaceInformation()
        {
            List<NetworkAdapter> networkAdapterList = new List<NetworkAdapter>();

            // Query the system for all our network cards regardless of their 
            // type, operational status, etc.

            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();

            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            // With no interfaces reported, the list becomes empty, and the caller still adds the
            // loopback entry.
            if (nics == null || nics.Length < 1)
            {
                m_adapters = networkAdapterList;
                return;
            }


            foreach (NetworkInterface adapter in nics)
            {
                // Ignore any adapter that isn't UP
                // no need to compute the IP address for adapters
                // that aren't connected
                if (adapter.OperationalStatus != OperationalStatus.Up &&
                    adapter.OperationalStatus != OperationalStatus.Dormant
                    )
                {
                    continue;
                }


                // This network interface can correspond to more than one logical interface
                // so we should always take time to examine this
                foreach (UnicastIPAddressInformation ucip in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Some systems seem to have adapters that show up as having an unknown family,
                    // that will throw exceptions when we try to process their information, so we'll just
                    // ignore them for our purposes.
                    if (ucip.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    
                    NetworkAdapter availableAdapter = new NetworkAdapter();

                    availableAdapter.name = adapter.Description;
                    availableAdapter.type = adapter.NetworkInterfaceType;

                    availableAdapter.mac = adapter.GetPhysicalAddress().ToString();
                    availableAdapter.macBytes = adapter.GetPhysicalAddress().GetAddressBytes();

                    availableAdapter.ip = ucip.Address.ToString();
                    availableAdapter.ipBytes = ucip.Address.GetAddressBytes();
                    
                    if (ucip.IPv4Mask != null)
                        availableAdapter.mask = ucip.IPv4Mask.ToString();
                    else
                        availableAdapter.mask = "255.255.255.255";

                    if (ucip.IPv4Mask != null)
                        availableAdapter.maskBytes = ucip.IPv4Mask.GetAddressBytes();
                    else
                        availableAdapter.maskBytes = new byte[] { 255, 255, 255, 255 };

                    availableAdapter.broadcastIp = computeBroadcastIp(availableAdapter.ipBytes, availableAdapter.maskBytes);

                    //The following condition is added to avoid the listing of private loopback address which is 127.0.0.1 in list of working interface cards
                    if (availableAdapter.ip != "127.0.0.1")
                        networkAdapterList.Add(availableAdapter);
                }
			}
            
            m_adapters = networkAdapterList;
		}

        private string computeBroadcastIp(byte[] ipBytes, byte[] maskBytes)
        {
            string computedIp = "";

            for (int n = 0; n < 4; n++)
            {
                byte broadcastByte = (byte)((~maskBytes[n]) | ipBytes[n]);
                computedIp += broadcastByte.ToString();
                if (n < 3) computedIp += ".";
            }

            return computedIp;
        }

        /// <summary>
        /// Exceptions are swallowed so a failed rescan does not escape onto the system thread. If
        /// the scan fails before its final assignment, the previous list stays in place.
        /// </summary>
        void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            try
            {
                scanForAdapters();
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Same handling as the availability handler: a rescan whose errors are swallowed.
        /// </summary>
        void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            try
            {
                scanForAdapters();
            }
            catch
            {
                return;
            }
        }

        public delegate void AdaptersChangeHandler(List<NetworkAdapter> adapters);
    }
}
