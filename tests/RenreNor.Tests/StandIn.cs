/*
 * Serves copies of the files in stubs/device over HTTP for the UI tests. The static constructor
 * runs once per test process: it copies the files to a new temporary folder, starts python3's
 * http.server on a free loopback port, waits until the port accepts connections, and then sets
 * RENRENOR_URLS. Tests change replies by editing files in Folder. RunFetch runs the built
 * MultiIpFetch programs.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace RenreNor.Tests;

/// <summary>
/// Serves a copy of stubs/device on 127.0.0.1 and points RENRENOR_URLS at it before MainForm
/// reads its device list.
/// </summary>
internal static class StandIn
{
    /// <summary>
    /// For output in tests/RenreNor.Tests/bin/Debug/&lt;framework&gt;/, five levels up is the
    /// repository root holding stubs/ and src/.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "renrenor-stand-in-" + Guid.NewGuid().ToString("N"));
    public static readonly string Url;

    static StandIn()
    {
        Directory.CreateDirectory(Folder);
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs/device")))
            File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        // Port 0 makes the system pick a free port; the listener is stopped so python3 can bind
        // that port.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory {Folder}") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true })!;
        // Kills the server when the test process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, __) => server.Kill();
        Url = $"http://127.0.0.1:{port}";
        // Tries up to 100 times, 100 ms apart, leaving the loop on the first connection that
        // succeeds.
        for (int i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        Environment.SetEnvironmentVariable("RENRENOR_URLS", $"{Url}/s,{Url}/p");
    }

    /// <summary>
    /// Runs the built MultiIpFetch in the given folder under src/MultiIpFetch in workDir and returns what it printed.
    /// </summary>
    public static string RunFetch(string fetcher, string workDir, string? urls = null)
    {
        // The MultiIpFetch project must already be built as Debug for net10.0, or dotnet has no
        // dll to run.
        var start = new ProcessStartInfo("dotnet", Path.Combine(Root, "src/MultiIpFetch", fetcher, "bin/Debug/net10.0/MultiIpFetch.dll"))
        {
            WorkingDirectory = workDir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };
        // Sets the list only in the child's environment, overriding the value the static
        // constructor set.
        if (urls != null) start.EnvironmentVariables["RENRENOR_URLS"] = urls;
        using var process = Process.Start(start)!;
        // Reads all output before WaitForExit, so a full output pipe cannot block the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
