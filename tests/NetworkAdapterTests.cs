/*
 * Checks how NetworkAdapter picks an adapter from a list, its subnet test, and a real
 * NetworkAdapterManager scan. The fixed list holds a loopback adapter first, then two adapters on
 * different /24 networks. findSuitableFromList takes the list, a preferred MAC and a preferred IP,
 * in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using DMXRecorder.Model;
using Xunit;

namespace Tests
{
    public class NetworkAdapterTests
    {
        private static NetworkAdapter adapter(string ip, string mac, NetworkInterfaceType type)
        {
            return new NetworkAdapter
            {
                ip = ip,
                ipBytes = IPAddress.Parse(ip).GetAddressBytes(),
                mac = mac,
                mask = "255.255.255.0",
                maskBytes = new byte[] { 255, 255, 255, 0 },
                type = type
            };
        }

        private static readonly NetworkAdapter LOOPBACK = adapter("127.0.0.1", "127.0.0.1", NetworkInterfaceType.Loopback);
        private static readonly NetworkAdapter FIRST = adapter("192.0.2.10", "AA0000000001", NetworkInterfaceType.Ethernet);
        private static readonly NetworkAdapter SECOND = adapter("198.51.100.20", "AA0000000002", NetworkInterfaceType.Wireless80211);
        private static readonly List<NetworkAdapter> ADAPTERS = new List<NetworkAdapter> { LOOPBACK, FIRST, SECOND };

        [Fact]
        public void AnIpMatchBeatsAMacMatchWhichBeatsTheFirstNonLoopback()
        {
            // A preferred IP wins over a preferred MAC that names a different adapter. An empty IP
            // falls back to the MAC match. With both empty, the first non-loopback adapter is
            // chosen, skipping LOOPBACK at index 0.
            Assert.Same(SECOND, NetworkAdapter.findSuitableFromList(ADAPTERS, FIRST.mac, SECOND.ip));
            Assert.Same(FIRST, NetworkAdapter.findSuitableFromList(ADAPTERS, SECOND.mac, FIRST.ip));
            Assert.Same(SECOND, NetworkAdapter.findSuitableFromList(ADAPTERS, SECOND.mac, ""));
            Assert.Same(FIRST, NetworkAdapter.findSuitableFromList(ADAPTERS, "", ""));
        }

        [Fact]
        public void BothPreferencesUnmatchedGiveTheDisconnectedPlaceholder()
        {
            // When neither preference matches, the result is a new disconnected adapter that
            // carries the requested IP and MAC and is not in the list.
            NetworkAdapter placeholder = NetworkAdapter.findSuitableFromList(ADAPTERS, "AA0000000009", "203.0.113.9");

            Assert.False(placeholder.connected);
            Assert.Equal("203.0.113.9", placeholder.ip);
            Assert.Equal("AA0000000009", placeholder.mac);
            Assert.DoesNotContain(placeholder, ADAPTERS);
            Assert.False(placeholder.isIpSameSubnet(FIRST.ip));
        }

        [Fact]
        public void AnEmptyListThrows()
        {
            // An empty list throws rather than yielding the placeholder.
            Assert.Throws<Exception>(() => NetworkAdapter.findSuitableFromList(new List<NetworkAdapter>(), "", ""));
        }

        [Fact]
        public void SameSubnetFollowsTheMask()
        {
            Assert.True(FIRST.isIpSameSubnet("192.0.2.200"));
            Assert.False(FIRST.isIpSameSubnet("192.0.3.10"));
            // An IPv6 address or unparsable text gives false instead of throwing.
            Assert.False(FIRST.isIpSameSubnet("::1"));
            Assert.False(FIRST.isIpSameSubnet("not an address"));
        }

        [Fact]
        public void ScanListsLoopbackFirstAndTheBroadcastOfEachAdapter()
        {
            var manager = new NetworkAdapterManager();
            List<NetworkAdapter> reported = null;
            manager.AdaptersChange += adapters => reported = adapters;

            manager.scanForAdapters();

            List<NetworkAdapter> adapters = manager.NetworkAdapters;
            // The AdaptersChange handler receives a list equal to NetworkAdapters after the scan.
            Assert.Equal(adapters, reported);
            Assert.Same(manager.LoopbackAdapter, adapters[0]);
            foreach (NetworkAdapter one in adapters.Skip(1))
            {
                uint ip = BitConverter.ToUInt32(one.ipBytes, 0);
                uint mask = BitConverter.ToUInt32(one.maskBytes, 0);
                Assert.Equal(new IPAddress(BitConverter.GetBytes(ip | ~mask)).ToString(), one.broadcastIp);
                Assert.NotEqual("127.0.0.1", one.ip);
            }
        }
    }
}
