using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BRIBERIX.Core.Device.Subscription;

/// <summary>
/// StartSshTunnel / StopSshTunnel reach the agent's SshRunner, which connects to
/// remote.tunnelhost.example and binds 203.0.113.10 there. So it all runs in a network namespace of
/// its own (Netns): /etc/netns/NS/hosts names 10.91.0.1 (veth with the default route) as the tunnel
/// host, 203.0.113.10 is on its lo, and OpenSSH's sshd, the portal stand-in, the agent and the hub
/// client (this program's "ssh" mode) run in it. The namespace, hosts file, user and processes are
/// removed afterwards.
/// </summary>
public class SshTunnelTests
{
    [Fact]
    public void StartSshTunnel_ForwardsRemotePort5900ToForwardedPort_StopSshTunnelEndsIt()
    {
        using var net = new Netns(91);
        var ns = net.Name;
        var user = $"tunnel{Environment.ProcessId}";
        var folder = Directory.CreateTempSubdirectory("ssh-tunnel").FullName;
        var portal = "http://127.0.0.1:5080";
        Process? sshd = null;
        Proc? standIn = null, agent = null;
        try
        {
            Netns.Run("ip", $"-n {ns} addr add 203.0.113.10/32 dev lo");
            Directory.CreateDirectory($"/etc/netns/{ns}");
            File.WriteAllText($"/etc/netns/{ns}/hosts", "127.0.0.1 localhost\n10.91.0.1 remote.tunnelhost.example\n");
            Netns.Run("useradd", $"-m -s /bin/sh {user}");
            Netns.Run("chpasswd", "", $"{user}:pass-{ns}\n");
            Netns.Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {folder}/host_key");
            File.WriteAllText($"{folder}/sshd_config", $"ListenAddress 10.91.0.1\nHostKey {folder}/host_key\nPidFile none\nUsePAM no\n" +
                $"PasswordAuthentication yes\nGatewayPorts clientspecified\nAllowUsers {user}\n");
            Directory.CreateDirectory("/run/sshd");
            sshd = Process.Start(new ProcessStartInfo("ip", $"netns exec {ns} /usr/sbin/sshd -D -e -f {folder}/sshd_config") { RedirectStandardError = true })!;
            Assert.Contains("Server listening on 10.91.0.1", sshd.StandardError.ReadLine());

            standIn = new Proc(ns, "PortalStandIn.dll", new(), "--urls", portal);
            Assert.True(standIn.WaitFor("listening on"), standIn.Output);
            agent = new Proc(ns, "BRIBERIX.Core.Agent.Jobs.dll", new()
            {
                ["BRIBERIX_ApiBaseAddress"] = portal,
                ["BRIBERIX_LoggingServerAddress"] = portal,
                ["BRIBERIX_AgentHash"] = $"agent-ssh-{Environment.ProcessId}",
                ["BRIBERIX_CacheSettings__Directory"] = Path.Combine(folder, "cache")
            });
            Assert.True(agent.WaitFor("connected to"), agent.Output);
            using var client = new Proc(ns, "Agent.Tests.dll", new(), "ssh", portal, $"agent-ssh-{Environment.ProcessId}", user, $"pass-{ns}", "7022");
            var output = client.WaitForExit();

            Assert.True(output.Contains("START success") && output.Contains("REACHED True"), output + standIn.Output);
            Assert.True(output.Contains("STOP success") && output.Contains("CLOSED True"), output + standIn.Output);
        }
        finally
        {
            agent?.Dispose();
            standIn?.Dispose();
            if (sshd != null) { sshd.Kill(true); sshd.WaitForExit(); }
            try { Netns.Run("userdel", $"-r {user}"); } catch (InvalidOperationException) { }
            if (Directory.Exists($"/etc/netns/{ns}")) Directory.Delete($"/etc/netns/{ns}", true);
            Directory.Delete(folder, true);
        }
    }
}

/// <summary>
/// The hub client side of SshTunnelTests, run inside its namespace:
/// ssh PORTAL AGENT USER PASSWORD FORWARDED_PORT. Listens on FORWARDED_PORT, sends StartSshTunnel,
/// prints whether a connection to 203.0.113.10:5900 reaches the listener, then the same after StopSshTunnel.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Site's module initializer has set the test process's portal address; this one is in the namespace.
        Environment.SetEnvironmentVariable("BRIBERIX_ApiBaseAddress", args[1]);
        var listener = new TcpListener(IPAddress.Any, int.Parse(args[5]));
        listener.Start();
        await using var client = new AgentSignalRClient("", "ssh-test-client");
        var tunnel = new Dictionary<string, string> { ["UserName"] = args[3], ["SshPassword"] = args[4], ["ForwardedPort"] = args[5] };
        Console.WriteLine($"START {(await client.SendDirectCommandAsync(args[2], "StartSshTunnel", tunnel, 30000)).Single().GetValueOrDefault("status")}");
        Console.WriteLine($"REACHED {SpinWait.SpinUntil(() => Reaches(listener), 30000)}");
        Console.WriteLine($"STOP {(await client.SendDirectCommandAsync(args[2], "StopSshTunnel", null, 30000)).Single().GetValueOrDefault("status")}");
        Console.WriteLine($"CLOSED {SpinWait.SpinUntil(() => !Reaches(listener), 30000)}");
        return 0;
    }

    /// <summary>Whether a connection to 203.0.113.10:5900 comes out at the listener.</summary>
    static bool Reaches(TcpListener listener)
    {
        try
        {
            using var connection = new TcpClient("203.0.113.10", 5900);
            if (!SpinWait.SpinUntil(listener.Pending, 5000))
                return false;
            listener.AcceptTcpClient().Dispose();
            return true;
        }
        catch (SocketException) { return false; }
    }
}
