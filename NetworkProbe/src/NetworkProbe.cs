/*
 * Prints the machine's private IPv4 address, the name and ID of the interface carrying it, and one
 * chosen global IPv6 address as a single JSON line. RouteAddress asks the operating system which
 * local address would route to a public host. Main then walks every interface that is up and is
 * neither loopback nor tunnel, confirming or finding that private address and scoring each global
 * IPv6 address. Within each interface the private-address check runs before scoring, because
 * scores favour addresses on the interface that holds the private IPv4.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

public static class NetworkProbe
{
    private static bool IsPrivateIPv4(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
            return false;

        byte[] bytes = address.GetAddressBytes();
        return bytes[0] == 10 ||
               (bytes[0] == 192 && bytes[1] == 168) ||
               (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31);
    }

    private static string RouteAddress()
    {
        string[] targets = new string[] { "223.5.5.5", "1.1.1.1" };
        foreach (string target in targets)
        {
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends no packet; it only binds the local endpoint
                    // the routing table picks, which is read back next. Any failure or non-private
                    // result moves on to the next target.
                    socket.Connect(new IPEndPoint(IPAddress.Parse(target), 53));
                    IPAddress address = ((IPEndPoint)socket.LocalEndPoint).Address;
                    if (IsPrivateIPv4(address))
                        return address.ToString();
                }
            }
            catch
            {
            }
        }
        // An empty result tells Main that routing gave no private address, so it falls back to the
        // first private IPv4 found on an interface.
        return "";
    }

    public static int Main()
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        string preferred = RouteAddress();
        string bestGlobal = "";
        string selectedInterface = "";
        string selectedInterfaceID = "";
        int bestScore = -10000;

        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
        for (int index = 0; index < interfaces.Length; index++)
        {
            NetworkInterface nic = interfaces[index];
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                continue;

            IPInterfaceProperties properties;
            try
            {
                properties = nic.GetIPProperties();
            }
            catch
            {
                continue;
            }

            // With no routed address, any private IPv4 marks the interface; otherwise only an
            // exact text match with the routed address does.
            bool containsPreferred = false;
            foreach (UnicastIPAddressInformation ipInfo in properties.UnicastAddresses)
            {
                if ((ipInfo.Address.ToString() == preferred && preferred != "") ||
                    (preferred == "" && IsPrivateIPv4(ipInfo.Address)))
                    containsPreferred = true;
            }

            if (containsPreferred)
            {
                selectedInterface = nic.Name;
                selectedInterfaceID = nic.Id;
            }

            foreach (UnicastIPAddressInformation ipInfo in properties.UnicastAddresses)
            {
                IPAddress address = ipInfo.Address;
                // Adopts the first private IPv4 seen when routing found none, so later interfaces
                // must match it exactly.
                if (preferred == "" && IsPrivateIPv4(address))
                {
                    preferred = address.ToString();
                    selectedInterface = nic.Name;
                    selectedInterfaceID = nic.Id;
                    containsPreferred = true;
                }

                if (address.AddressFamily != AddressFamily.InterNetworkV6 ||
                    address.IsIPv6LinkLocal ||
                    address.IsIPv6Multicast ||
                    address.IsIPv6SiteLocal ||
                    IPAddress.IsLoopback(address))
                    continue;

                byte[] bytes = address.GetAddressBytes();
                // Keeps only 2000::/3 global unicast: a first byte of 0x24 masks to 0x20 and
                // passes, while 0xFD masks to 0xE0 and is skipped.
                if ((bytes[0] & 0xE0) != 0x20)
                    continue;

                try
                {
                    if (ipInfo.IsTransient || ipInfo.DuplicateAddressDetectionState != DuplicateAddressDetectionState.Preferred)
                        continue;
                }
                catch
                {
                    continue;
                }

                // Example: an address built from the link-layer address on the preferred interface
                // scores 100+20+15=135 and beats a manual one there at 130. The starting value of
                // -10000 lets any first candidate win, and ties go to the ordinally smaller text.
                int score = containsPreferred ? 100 : 0;
                try
                {
                    if (ipInfo.SuffixOrigin == SuffixOrigin.Manual)
                        score += 30;
                    if (ipInfo.SuffixOrigin == SuffixOrigin.LinkLayerAddress)
                        score += 20;
                }
                catch
                {
                }
                // FF FE in bytes 11 and 12 marks an interface identifier built from a MAC address.
                if (bytes[11] == 0xFF && bytes[12] == 0xFE)
                    score += 15;

                // Drops any %scope suffix before comparing and reporting.
                string candidate = address.ToString().Split('%')[0];
                if (score > bestScore || (score == bestScore && string.CompareOrdinal(candidate, bestGlobal) < 0))
                {
                    bestScore = score;
                    bestGlobal = candidate;
                }
            }
        }

        // Fields never set are serialized as empty strings, and the exit code is 0 even when
        // nothing was found.
        Dictionary<string, object> result = new Dictionary<string, object>();
        result["privateIP"] = preferred;
        result["ipv6"] = bestGlobal;
        result["interfaceName"] = selectedInterface;
        result["interfaceID"] = selectedInterfaceID;
        Console.WriteLine(new JavaScriptSerializer().Serialize(result));
        return 0;
    }
}
