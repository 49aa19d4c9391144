using System.Diagnostics;
using System.Net.Sockets;
using Gemstone.Diagnostics;

namespace GemstoneProxyAdapters;

/// <summary>
/// Represents the remote proxy host that runs the adapters of the proxy adapters: starts its program, or
/// finds it already listening, and lets <see cref="STTPSubscriberProxy"/> initialize once its publisher
/// accepts connections.
/// </summary>
/// <param name="hostPath">The host program; a .dll runs through <c>dotnet</c>; a relative path lies beside this program.</param>
/// <param name="server">Where the host's publisher listens, as <c>host:port</c>.</param>
/// <param name="arguments">Arguments of the host program.</param>
public sealed class GSFProxyHost(string hostPath, string server, params string[] arguments) : IDisposable
{
    // How long the started host has to open its publisher.
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    private Process? m_process;

    /// <summary>
    /// Starts the host program unless its publisher already listens, waits until it does, then marks the
    /// host initialized.
    /// </summary>
    /// <exception cref="InvalidOperationException">The host exited or did not listen in time.</exception>
    public void Start()
    {
        int colon = server.LastIndexOf(':');
        string hostName = server[..colon];
        int port = int.Parse(server[(colon + 1)..]);

        if (IsListening(hostName, port))
        {
            Logger.Log(MessageLevel.Info, $"GSFProxyHost found listening on {server}.");
        }
        else
        {
            string path = Path.Combine(AppContext.BaseDirectory, hostPath);
            ProcessStartInfo startInfo = path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? new("dotnet") { ArgumentList = { path } } : new(path);

            foreach (string argument in arguments)
                startInfo.ArgumentList.Add(argument);

            m_process = Process.Start(startInfo) ?? throw new InvalidOperationException($"GSFProxyHost \"{path}\" did not start.");
            Logger.Log(MessageLevel.Info, $"GSFProxyHost started: \"{path}\", process {m_process.Id}.");
            Stopwatch waited = Stopwatch.StartNew();

            while (!IsListening(hostName, port))
            {
                if (m_process.HasExited || waited.Elapsed > StartTimeout)
                    throw new InvalidOperationException($"GSFProxyHost \"{path}\" is not listening on {server}{(m_process.HasExited ? $": it exited with code {m_process.ExitCode}" : "")}.");

                Thread.Sleep(200);
            }
        }

        STTPSubscriberProxy.GSFProxyHostInitialized = true;
    }

    /// <summary>
    /// Marks the host no longer initialized and ends the host program if <see cref="Start"/> started it.
    /// </summary>
    public void Stop()
    {
        STTPSubscriberProxy.GSFProxyHostInitialized = false;

        if (m_process is null)
            return;

        if (!m_process.HasExited)
        {
            m_process.Kill();
            m_process.WaitForExit();
        }

        m_process.Dispose();
        m_process = null;
    }

    /// <inheritdoc/>
    public void Dispose() => Stop();

    private static bool IsListening(string hostName, int port)
    {
        try
        {
            using TcpClient client = new();
            client.Connect(hostName, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
