using System.Diagnostics;

/// <summary>
/// Two network namespaces joined by a veth pair (10.N.0.1 and 10.N.0.2, made inside the
/// namespaces only), so the broadcasting parts never send on this machine's interfaces.
/// </summary>
sealed class NetnsPair : IDisposable
{
    public readonly string A, B, IpA, IpB;

    public NetnsPair(int n)
    {
        A = $"msgA{n}p{Environment.ProcessId}";
        B = $"msgB{n}p{Environment.ProcessId}";
        (IpA, IpB) = ($"10.{n}.0.1", $"10.{n}.0.2");
        Ip($"netns add {A}");
        Ip($"netns add {B}");
        Ip($"link add vA netns {A} type veth peer name vB netns {B}");
        foreach (var (ns, dev, ip) in new[] { (A, "vA", IpA), (B, "vB", IpB) })
        {
            // The namespace's own host name resolves to its address, as on a LAN.
            Directory.CreateDirectory($"/etc/netns/{ns}");
            File.WriteAllText($"/etc/netns/{ns}/hosts", $"127.0.0.1 localhost\n{ip} {Environment.MachineName}\n");
            Ip($"-n {ns} addr add {ip}/24 dev {dev}");
            Ip($"-n {ns} link set lo up");
            Ip($"-n {ns} link set {dev} up");
            Ip($"-n {ns} route add default dev {dev}"); // a route for 255.255.255.255
        }
    }

    static void Ip(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("ip", args) { RedirectStandardError = true })!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"ip {args}: {err}");
    }

    public void Dispose()
    {
        foreach (var ns in new[] { A, B })
        {
            try { Ip($"netns del {ns}"); } catch { }
            try { Directory.Delete($"/etc/netns/{ns}", true); } catch { }
        }
        try { Directory.Delete("/etc/netns"); } catch { } // only when no other test uses it
    }
}

public class MessagingTests
{
    [Fact]
    public void WebSocketClients_FindServerByUdp_AndExchangeBroadcastAndRoutedMessages()
    {
        using var net = new NetnsPair(71);
        using var server = new Proc(net.A, "Messaging.Tests.dll", new(), "ws-server", net.IpA, "58790");
        Assert.True(server.WaitFor("READY"), server.Output);
        using var clients = new Proc(net.B, "Messaging.Tests.dll", new(), "ws-client", "58790");
        var output = clients.WaitForExit();

        Assert.Contains($"DISCOVERED {net.IpA}", output);
        // Plain messages go to every other client; a FRAGMENT_MESSAGE only to its target.
        Assert.Contains("a GOT {\"Action\":\"HELLO\"", output);
        Assert.Contains("c GOT {\"Action\":\"HELLO\"", output);
        Assert.Contains("b GOT {\"Action\":\"FRAGMENT_MESSAGE\"", output);
        Assert.DoesNotContain("c GOT {\"Action\":\"FRAGMENT_MESSAGE\"", output);
        Assert.DoesNotContain("b GOT {\"Action\":\"HELLO\"", output);
    }

    [Fact]
    public void NetworkDiscovery_ExchangesStatusUpdates_BetweenNamespaces()
    {
        using var net = new NetnsPair(72);
        using var a = new Proc(net.A, "Messaging.Tests.dll", new(), "nd", "agent-a", "status-of-a");
        using var b = new Proc(net.B, "Messaging.Tests.dll", new(), "nd", "agent-b", "status-of-b");

        Assert.Contains("STATUS agent-b status-of-b", a.WaitForExit());
        Assert.Contains("STATUS agent-a status-of-a", b.WaitForExit());
        // Each side drops its own broadcasts.
        Assert.DoesNotContain("STATUS agent-a", a.Output);
    }
}
