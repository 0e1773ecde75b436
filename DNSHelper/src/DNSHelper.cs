/*
 * Finds the network adapter behind the machine's outbound IPv4 route, saves its original DNS
 * settings once, then sets its DNS to two fixed servers and reports whether the change held. Main
 * gets the local address from a UDP socket and matches it against the WMI adapter configurations.
 * It writes the first snapshot to the first path only if that file is absent, and writes {ok} to
 * the second path. Any exception, or no matching adapter, gives 1.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Management;
using System.Web.Script.Serialization;

// Save：<起点 DNS JSON> <状态 JSON>；成功 0，失败 1，参数错 2。
public static class DNSHelper {
    public static int Main(string[] args) {
        if (args.Length != 2) return 2;
        var js = new JavaScriptSerializer();
        try {
            // .NET：UDP connect 只选本地出口，不发包。
            string lanIp;
            using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                probe.Connect("223.5.5.5", 53);
                lanIp = ((IPEndPoint)probe.LocalEndPoint).Address.ToString();
            }
            using (ManagementObjectSearcher q = new ManagementObjectSearcher(
                   "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True")) {
                foreach (ManagementObject m in q.Get()) {
                    string[] ips = m["IPAddress"] as string[];
                    // Only the first adapter whose addresses include the chosen local IP is
                    // changed, because the loop returns inside.
                    if (ips == null || Array.IndexOf(ips, lanIp) < 0) continue;

                    var start = new System.Collections.Generic.Dictionary<string, object>();
                    start["description"] = m["Description"];
                    start["settingID"] = m["SettingID"];
                    start["dns"] = m["DNSServerSearchOrder"];
                    // An existing file is kept, so repeated runs preserve the first DNS state
                    // instead of recording the fixed servers.
                    if (!File.Exists(args[0])) File.WriteAllText(args[0], js.Serialize(start));

                    using (ManagementBaseObject p = m.GetMethodParameters("SetDNSServerSearchOrder")) {
                        p["DNSServerSearchOrder"] = new[] { "223.5.5.5", "223.6.6.6" };
                        ManagementBaseObject o = m.InvokeMethod("SetDNSServerSearchOrder", p, null);
                        uint rc = Convert.ToUInt32(o["ReturnValue"]);
                        // Codes 0 and 1 both count as success. Any other code goes to the catch
                        // and returns 1.
                        if (rc != 0 && rc != 1) throw new Exception("DNS API failed");
                    }
                    // Re-reads the object so the next read shows the applied order, not the value
                    // cached by the query.
                    m.Get();
                    string[] after = m["DNSServerSearchOrder"] as string[];
                    // Both servers must be present. Their order and any extra entries are not
                    // checked.
                    bool ok = after != null
                           && Array.IndexOf(after, "223.5.5.5") >= 0
                           && Array.IndexOf(after, "223.6.6.6") >= 0;
                    File.WriteAllText(args[1], js.Serialize(new { ok }));
                    return ok ? 0 : 1;
                }
            }
        } catch {}
        // Reached on an exception or when no adapter matches, and then the status file is not
        // written.
        return 1;
    }
}
