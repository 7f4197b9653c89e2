/*
 * A loopback SMTP server for tests. The constructor starts listening on a free port and runs an
 * accept loop in the background. That loop serves one client at a time, answers each command with
 * a fixed reply and records each DATA block with the recipients gathered before it. Tests point a
 * mail sender at Port and read Messages afterwards. Dispose stops the listener, which ends the
 * loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PayrollSystem.Tests;

/// <summary>Test helper: a minimal SMTP listener on 127.0.0.1 that keeps each message it receives.</summary>
public sealed class SmtpTestServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which Port reads back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Task _serving;

    public SmtpTestServer()
    {
        _listener.Start();
        _serving = Task.Run(ServeAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// The background loop adds to this list while holding a lock on the list itself.
    /// </summary>
    public List<(List<string> Recipients, string Data)> Messages { get; } = [];

    private async Task ServeAsync()
    {
        try
        {
            // Clients are handled one after another, so a second connection waits until the first
            // sends QUIT or closes.
            while (true)
            {
                // When Dispose stops the listener, the pending accept throws, and the filters
                // below swallow that so the loop ends quietly.
                using var client = await _listener.AcceptTcpClientAsync();
                await HandleAsync(client.GetStream());
            }
        }
        catch (Exception) when (!_listener.Server.IsBound)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task HandleAsync(NetworkStream stream)
    {
        using var reader = new StreamReader(stream, Encoding.ASCII);
        await using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 localhost test SMTP");
        var recipients = new List<string>();
        while (await reader.ReadLineAsync() is { } line)
        {
            // Commands are matched case-insensitively, while the original line is kept for the
            // address.
            var command = line.ToUpperInvariant();
            if (command.StartsWith("EHLO") || command.StartsWith("HELO"))
                await writer.WriteLineAsync("250 localhost");
            else if (command.StartsWith("RCPT TO:"))
            {
                recipients.Add(line[8..].Trim().Trim('<', '>'));
                await writer.WriteLineAsync("250 OK");
            }
            else if (command == "DATA")
            {
                await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                var data = new StringBuilder();
                // Reading stops at the lone "." terminator, which is not stored, and each body
                // line is kept with a line ending added.
                while (await reader.ReadLineAsync() is { } dataLine && dataLine != ".")
                    data.AppendLine(dataLine);
                lock (Messages)
                    Messages.Add((recipients, data.ToString()));
                // A new list is started so that the stored message keeps its own recipients and
                // the next transaction starts empty.
                recipients = [];
                await writer.WriteLineAsync("250 Queued");
            }
            else if (command == "QUIT")
            {
                await writer.WriteLineAsync("221 Bye");
                return;
            }
            else
                await writer.WriteLineAsync("250 OK");
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        // Waiting lets the loop finish, and any exception from it is ignored. After 5 seconds,
        // disposal goes on regardless.
        try { _serving.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}
