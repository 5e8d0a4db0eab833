/*
 * Holds one adapter's addresses as text and bytes, compares adapters by IP and MAC so list
 * selection works, tests whether an address shares the adapter's subnet, and picks the adapter to
 * use from a scanned list. The picker ranks an exact IP match above a MAC match above the first
 * non-loopback adapter. When both an IP and a MAC were requested and neither matched, it returns a
 * placeholder marked disconnected instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace DMXRecorder.Model
{
    /// <summary>
    /// Container class for network adapter information
    /// </summary>
    public class NetworkAdapter
    {
        public string name;
        public string ip;
        /// <summary>
        /// isIpSameSubnet compares these byte arrays position by position, so ipBytes and maskBytes
        /// are expected to have the same length.
        /// </summary>
        public byte[] ipBytes;
        public string mac;
        public byte[] macBytes;
        public string mask;
        public byte[] maskBytes;
        public string broadcastIp;
        public System.Net.NetworkInformation.NetworkInterfaceType type;
        public bool connected = true; //saved, but not actually connected (use this to avoid using unconnected wifi

        // Need to override Equals because this object is pushed into dropdown lists.
        // Lists use the Equals method to check for selection...
        public override bool Equals(object obj)
        {
            var other = obj as NetworkAdapter;
            if (other == null)
            {
                return false;
            }

            return other.ip == ip && other.mac == mac;
        }

        /// <summary>
        /// Hashes only the MAC, which matches Equals because adapters that compare equal share a
        /// MAC.
        /// </summary>
        public override int GetHashCode()
        {
            return mac.GetHashCode();
        }

        public bool isIpSameSubnet(string ip)
        {
            if (IPAddress.TryParse(ip, out IPAddress addr))
            {
                var bytes = addr.GetAddressBytes();

                // An unparseable address, or one of a different family (16 IPv6 bytes against 4
                // IPv4 bytes), returns false.
                if (bytes.Length != ipBytes.Length)
                {
                    return false;
                }

                //Compute net id
                for (var i = 0; i < ipBytes.Length; i++)
                {
                    if ((maskBytes[i] & bytes[i]) != (maskBytes[i] & ipBytes[i]))
                    {
                        return false;
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        public override string ToString()
        {
            return ip + " (" + name + ")";
        }

        public static NetworkAdapter findSuitableFromList(List<NetworkAdapter> adapters, string preferredMAC, string preferredIP)
        {
            if (adapters.Count == 0)
            {
                throw new Exception("No network adapter found. Please setup at least one network adapter in order to be able to use ArtNet.");
            }

            //First one by default
            NetworkAdapter finalOne = adapters[0];


            int foundLevel = 0;
            foreach (var adapter in adapters)
            {
                // An IP match sets level 3 and blocks both checks below; if several adapters share
                // the IP, the last one wins.
                if (preferredIP == adapter.ip)
                {
                    finalOne = adapter;
                    foundLevel = 3;
                }

                //If we haven't found both, try one by one from best to worse
                if (foundLevel < 2 && adapter.mac == preferredMAC)
                {
                    finalOne = adapter;
                    foundLevel = 2;
                }
                // Replaces a loopback default with the first non-loopback adapter: for [loopback,
                // eth0, eth1] with no matches, eth0 is picked.
                if (foundLevel < 1 && finalOne.type == System.Net.NetworkInformation.NetworkInterfaceType.Loopback && adapter.type != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                {
                    finalOne = adapter;
                    foundLevel = 1;
                }
            }

            // If either preference is empty, the level 0 or 1 pick is kept; with both given and
            // neither found, a placeholder carrying the preferred IP and MAC is returned.
            if (foundLevel < 2 && !string.IsNullOrEmpty(preferredMAC) && !string.IsNullOrEmpty(preferredIP))
            {
                //The preferred one is not found, let's create a virtual one
                finalOne = new NetworkAdapter();

                finalOne.broadcastIp = "255.255.255.255";
                finalOne.ip = preferredIP;
                finalOne.mac = preferredMAC;
                finalOne.macBytes = new byte[3] { 0, 0, 0 };
                finalOne.ipBytes = new byte[4] { 0, 0, 0, 0 };
                finalOne.mask = "255.255.255.255";
                finalOne.maskBytes = new byte[4] { 255, 255, 255, 255 };
                finalOne.type = System.Net.NetworkInformation.NetworkInterfaceType.Unknown;
                finalOne.name = "Disconnected";
                // The "Disconnected" name and connected set to false mark this entry as not being
                // a live interface.
                finalOne.connected = false;
            }

            return finalOne;
        }
    }
}
