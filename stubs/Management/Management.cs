// Stand-in for WMI's System.Management, a Windows host service that Mono does not implement.
// It answers the one query DNSHelper asks from this machine's real adapters, and keeps a DNS
// server order that is set through it in its own store; it never changes the machine's DNS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;

namespace System.Management {
    public class ManagementObjectSearcher : IDisposable {
        const string Query = "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True";
        readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        public List<ManagementObject> Get() {
            // The real searcher runs any WQL query it is given, but this stub throws
            // NotSupportedException for every query except the single adapter query above.
            if (query != Query) throw new NotSupportedException(query);
            var adapters = new List<ManagementObject>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    adapters.Add(new ManagementObject(nic));
            return adapters;
        }

        public void Dispose() {}
    }

    public class ManagementBaseObject : IDisposable {
        protected readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string name] {
            get { return properties[name]; }
            set { properties[name] = value; }
        }

        public void Dispose() {}
    }

    // One Win32_NetworkAdapterConfiguration instance.
    public class ManagementObject : ManagementBaseObject {
        readonly NetworkInterface nic;

        internal ManagementObject(NetworkInterface nic) {
            this.nic = nic;
            Get();
        }

        // The store: one line an adapter, its SettingID, a tab and its servers joined by commas.
        static string StorePath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WmiStandIn", "dns.txt"); }
        }

        static Dictionary<string, string> Store() {
            var store = new Dictionary<string, string>();
            if (File.Exists(StorePath))
                foreach (string line in File.ReadAllLines(StorePath)) {
                    string[] parts = line.Split('\t');
                    store[parts[0]] = parts[1];
                }
            return store;
        }

        public void Get() {
            IPInterfaceProperties ip = nic.GetIPProperties();
            var addresses = new List<string>();
            foreach (UnicastIPAddressInformation address in ip.UnicastAddresses) addresses.Add(address.Address.ToString());
            var dns = new List<string>();
            foreach (IPAddress server in ip.DnsAddresses) dns.Add(server.ToString());
            string saved;
            properties["Description"] = nic.Description;
            properties["SettingID"] = nic.Id;
            properties["IPAddress"] = addresses.ToArray();
            properties["DNSServerSearchOrder"] = Store().TryGetValue(nic.Id, out saved) ? saved.Split(',') : dns.ToArray();
        }

        public ManagementBaseObject GetMethodParameters(string methodName) {
            // The real method returns an object that already holds the named method's input
            // parameters, while this stub ignores methodName and returns an empty property bag.
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject parameters, object options) {
            if (methodName != "SetDNSServerSearchOrder") throw new NotSupportedException(methodName);
            Dictionary<string, string> store = Store();
            store[nic.Id] = string.Join(",", (string[])parameters["DNSServerSearchOrder"]);
            var lines = new List<string>();
            foreach (KeyValuePair<string, string> entry in store) lines.Add(entry.Key + "\t" + entry.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllLines(StorePath, lines);
            var result = new ManagementBaseObject();
            // The real call reports the WMI method's own status code here, but this stub always
            // reports 0.
            result["ReturnValue"] = 0u;
            return result;
        }
    }
}
