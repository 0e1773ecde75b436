/*
 * Runs the built NetworkProbe and DNSHelper executables under mono inside throwaway Linux network
 * namespaces and checks their exit codes, printed JSON and written files. Net builds a namespace
 * pair from link strings, Mono runs an exe in it, and Drop removes it again. Drop is called before
 * Net builds and in each finally block, so a namespace left behind by an earlier failed run does
 * not break the next one.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test starts a built exe under mono inside network namespaces that it makes and deletes:
// NS holds the veths named in the links ("name address/prefix"), their other ends sit in NSp.
public class JobTests {
    /// <summary>
    /// Reads all of standard output before waiting for exit, so a child that fills the pipe cannot
    /// stall the wait.
    /// </summary>
    static int Run(string file, string arguments, out string output, string dataHome = null) {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        if (dataHome != null) start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        using (Process process = Process.Start(start)) {
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static void Sh(string script) {
        string ignored;
        // The script is wrapped in double quotes for sh -c, so each statement is separated by
        // semicolons and a failing step does not stop the ones after it.
        Run("/bin/sh", "-c \"" + script + "\"", out ignored);
    }

    static void Net(string ns, string routeDevice, params string[] links) {
        Drop(ns);
        string script = "ip netns add " + ns + "; ip netns add " + ns + "p";
        for (int index = 0; index < links.Length; index++) {
            string[] link = links[index].Split(' ');
            script += "; ip link add " + link[0] + " netns " + ns + " type veth peer name p" + index + " netns " + ns + "p" +
                      "; ip -n " + ns + " addr add " + link[1] + " dev " + link[0] + "; ip -n " + ns + " link set " + link[0] + " up" +
                      "; ip -n " + ns + "p link set p" + index + " up";
        }
        // A null routeDevice leaves the namespace with no default route, which the last probe case
        // relies on.
        if (routeDevice != null) script += "; ip -n " + ns + " route add default dev " + routeDevice;
        Sh(script);
    }

    static void Drop(string ns) {
        // Errors from deleting namespaces that do not exist are discarded, so Drop can run before
        // anything was created.
        Sh("ip netns del " + ns + " 2>/dev/null; ip netns del " + ns + "p 2>/dev/null; rm -rf /etc/netns/" + ns);
    }

    /// <summary>
    /// dataHome becomes XDG_DATA_HOME, which Mono uses for LocalApplicationData on Linux, so the
    /// management stub's DNS store lands in the test's own directory.
    /// </summary>
    static int Mono(string ns, string exeAndArguments, out string output, string dataHome = null) {
        return Run("ip", "netns exec " + ns + " mono " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeAndArguments), out output, dataHome);
    }

    [Theory]
    // The routed 10.x address wins over the 192.168.x one on the adapter listed first.
    [InlineData("10.9.0.2", "b1", "b1", "a1 192.168.50.2/24", "b1 10.9.0.2/24")]
    // The route's source is public, so the first private address on an adapter is taken.
    [InlineData("172.20.0.2", "b1", "a1", "a1 203.0.113.2/24", "b1 172.20.0.2/24")]
    // No private address and no route.
    [InlineData("", "", null, "a1 203.0.113.2/24")]
    public void NetworkProbePrintsThePrivateAddressAndItsAdapter(string ip, string adapter, string routeDevice, params string[] links) {
        Net("probe", routeDevice, links);
        try {
            string output;
            Assert.Equal(0, Mono("probe", "NetworkProbe.exe", out output));
            // The same adapter name is expected for interfaceName and interfaceID, and ipv6 is
            // always expected to be empty.
            Assert.Equal("{\"privateIP\":\"" + ip + "\",\"ipv6\":\"\",\"interfaceName\":\"" + adapter +
                         "\",\"interfaceID\":\"" + adapter + "\"}\n", output);
        } finally {
            Drop("probe");
        }
    }

    [Fact]
    public void DNSHelperSavesAndSwitchesTheOutboundAdapter() {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string start = Path.Combine(dir, "start.json"), status = Path.Combine(dir, "status.json");
        string arguments = "DNSHelper.exe " + start + " " + status, output;
        Net("dns", null, "d0 10.7.0.2/24");
        Directory.CreateDirectory("/etc/netns/dns");
        // ip netns exec bind-mounts files from /etc/netns/dns over /etc, so inside the namespace
        // these two nameservers are the adapter's DNS servers.
        File.WriteAllText("/etc/netns/dns/resolv.conf", "nameserver 10.7.0.53\nnameserver 10.7.0.54\n");
        Directory.CreateDirectory(dir);
        try {
            // With only the start path the helper is expected to exit 2, and with both paths but
            // no default route it is expected to exit 1 without creating the start file.
            Assert.Equal(2, Mono("dns", "DNSHelper.exe " + start, out output, dir));
            Assert.Equal(1, Mono("dns", arguments, out output, dir));
            Assert.False(File.Exists(start));

            Sh("ip -n dns route add default dev d0");
            string saved = "{\"description\":\"d0\",\"settingID\":\"d0\",\"dns\":[\"10.7.0.53\",\"10.7.0.54\"]}";
            Assert.Equal(0, Mono("dns", arguments, out output, dir));
            Assert.Equal(saved, File.ReadAllText(start));
            Assert.Equal("{\"ok\":true}", File.ReadAllText(status));
            // A second run with the start file already present must leave the saved servers
            // unchanged, even though the first run's order was stored.
            Assert.Equal(0, Mono("dns", arguments, out output, dir));
            Assert.Equal(saved, File.ReadAllText(start));
        } finally {
            Drop("dns");
            Directory.Delete(dir, true);
        }
    }
}
