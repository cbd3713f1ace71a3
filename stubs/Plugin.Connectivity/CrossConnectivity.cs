// Stand-in for Plugin.Connectivity's CrossConnectivity (package not served): the connection types
// are read from the machine's network interfaces that are up.
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    /// <summary>
    /// Holds three values only; the plugin's own ConnectionType also has Cellular, Wimax and
    /// Bluetooth, and names a wired link Desktop.
    /// </summary>
    public enum ConnectionType
    {
        WiFi,
        Ethernet,
        Other
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static Connectivity Current { get; } = new Connectivity();
    }

    public class Connectivity
    {
        public IEnumerable<ConnectionType> ConnectionTypes
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => ToConnectionType(n.NetworkInterfaceType))
                    .Distinct()
                    .ToList();
            }
        }

        private static ConnectionType ToConnectionType(NetworkInterfaceType type)
        {
            switch (type)
            {
                case NetworkInterfaceType.Wireless80211:
                    return ConnectionType.WiFi;
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.GigabitEthernet:
                    return ConnectionType.Ethernet;
                default:
                    return ConnectionType.Other;
            }
        }
    }
}
