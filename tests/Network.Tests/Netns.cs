using System.Diagnostics;

/// <summary>
/// A network namespace of its own with a veth pair inside it (10.N.0.1/24 on one end, default
/// route), so the parts that broadcast never send on this machine's interfaces; its loopback serves
/// the portal stand-in.
/// </summary>
sealed class Netns : IDisposable
{
    public readonly string Name;

    public Netns(int n)
    {
        Name = $"net{n}p{Environment.ProcessId}";
        Run("ip", $"netns add {Name}");
        try
        {
            foreach (var args in new[] { $"-n {Name} link set lo up", $"-n {Name} link add v0 type veth peer name v1",
                $"-n {Name} addr add 10.{n}.0.1/24 brd + dev v0", $"-n {Name} link set v1 up", $"-n {Name} link set v0 up", $"-n {Name} route add default dev v0" })
                Run("ip", args);
        }
        catch { Dispose(); throw; }
    }

    /// <summary>Runs a program to its end with the input given; throws with its error output when it fails.</summary>
    public static void Run(string file, string args, string input = "")
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardInput = true, RedirectStandardError = true })!;
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {args}: {err}");
    }

    public void Dispose() { try { Run("ip", $"netns del {Name}"); } catch (InvalidOperationException) { } }
}
