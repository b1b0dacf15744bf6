using System.Diagnostics;

namespace Desktop.Tests;

/// <summary>The desktop manager's direct commands, run the way a user runs them: mono on the built exe.</summary>
public class DesktopManagerTests
{
    // The source folder, not the build output, which --artifacts-path puts outside the tree.
    static string Here([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

    static (int Code, string Output) Run(params string[] args)
    {
        var exe = Path.Combine(Path.GetDirectoryName(Here())!, "../../BRIBERIX.Framework.Desktop/bin/Debug/net48/BRIBERIX.Framework.Desktop.exe");
        var psi = new ProcessStartInfo("xvfb-run", ["-a", "mono", exe, .. args]) { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void PingAnswersPong()
    {
        var (code, output) = Run("PING");
        Assert.Equal(0, code);
        Assert.StartsWith("PONG", output);
    }

    [Fact]
    public void UnknownCommandExitsOneAndListsCommands()
    {
        var (code, output) = Run("REBOOT");
        Assert.Equal(1, code);
        Assert.Contains("Unknown command 'REBOOT'", output);
        Assert.Contains("CONFIRM", output);
    }

    [Fact]
    public void ConfirmUnansweredIsDeclinedAfterItsTimeout()
    {
        var (code, output) = Run("CONFIRM", "Approve?", "1");
        Assert.Equal(0, code);
        Assert.Equal("DECLINED", output.Trim());
    }
}
