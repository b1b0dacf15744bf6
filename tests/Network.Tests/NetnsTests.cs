public class NetnsTests
{
    [Fact]
    public void AgentCommunicationHelper_FallsBackToUdp_WhenTheTargetDoesNotAnswerOverSignalR()
    {
        using var net = new Netns(81);
        var portal = "http://127.0.0.1:58781";
        using var standIn = new Proc(net.Name, "PortalStandIn.dll", new(), "--urls", portal);
        Assert.True(standIn.WaitFor("listening on"), standIn.Output);
        using var side = new Proc(net.Name, "Network.Tests.dll", new() { ["BRIBERIX_ApiBaseAddress"] = portal, ["BRIBERIX_LoggingServerAddress"] = portal },
            "udp", "58782", "sender-agent", "absent-agent");
        var output = side.WaitForExit();

        Assert.Contains("NOTIFIED True", output);
        Assert.Contains("SEND ReceiveDirectMessage to absent-agent", standIn.Output);
        Assert.Contains(output.Split('\n'), l => l.StartsWith("UDP ") && l.Contains("\"Action\":\"NotifyAgent\"") && l.Contains("absent-agent") && l.Contains("disk full"));
    }

    [Fact]
    public void WebSocketClient_ReconnectsAfterTheServerDrops()
    {
        using var net = new Netns(82);
        using var side = new Proc(net.Name, "Network.Tests.dll", new(), "ws", "58783", "7000");
        var output = side.WaitForExit();

        Assert.Contains("CONNECTED True", output);
        Assert.Contains("RECONNECTED True", output);
        Assert.Contains(output.Split('\n'), l => l.StartsWith("GOT ") && l.Contains("after restart"));
    }
}
