using System.Diagnostics;
using System.Text;

namespace General.Tests;

/// <summary>
/// Debian's aiosmtpd on a free loopback port, keeping what arrives in a Maildir.
/// </summary>
public sealed class Smtp : IDisposable
{
    private readonly Process _server;
    private readonly string _dir = Path.Combine(Directory.CreateTempSubdirectory("general-smtp").FullName, "mail");
    public int Port { get; } = Proc.FreePort();

    public Smtp()
    {
        _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", ["-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{Port}", "-c", "aiosmtpd.handlers.Mailbox", _dir]))!;
        Proc.WaitForPort(Port);
    }

    /// <summary>The job parameters that send the alert mails here.</summary>
    public Dictionary<string, string> Parameters(string to) => new()
    {
        ["email_to_send_alert_to"] = to, ["smtp_server"] = "127.0.0.1", ["smtp_port"] = Port.ToString(),
        ["smtp_username"] = "alerts", ["smtp_password"] = "secret", ["smtp_enable_ssl"] = "false"
    };

    /// <summary>The mails received, each body decoded (System.Net.Mail sends UTF-8 text as base64).</summary>
    public string[] Mails => Directory.Exists(Path.Combine(_dir, "new")) ? Directory.GetFiles(Path.Combine(_dir, "new")).Select(File.ReadAllText).Select(Decoded).ToArray() : [];

    private static string Decoded(string mail)
    {
        var split = mail.IndexOf("\n\n");
        return mail[..split].Contains("Content-Transfer-Encoding: base64") ? mail[..split] + "\n\n" + Encoding.UTF8.GetString(Convert.FromBase64String(mail[(split + 2)..])) : mail;
    }

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
    }
}
