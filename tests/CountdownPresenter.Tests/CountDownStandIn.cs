using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace CountdownPresenter.Tests;

/// <summary>
/// Runs the CountDown stand-in from stubs/ on a free loopback port for one test.
/// </summary>
internal sealed class CountDownStandIn : IDisposable
{
    public const string SessionId = "test-session";
    public const string ApiKey = "test-key";
    public const string PairingCode = "424242";
    private readonly Process _process;

    public CountDownStandIn()
    {
        // Port 0 makes the system assign a free port, which is read back and then released so the
        // service can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        _process = Programs.Start("dotnet",
            $"\"{Programs.Built("stubs/CountDownService", "CountDownService.dll", "net10.0")}\" --urls {Address} " +
            $"--SessionId {SessionId} --ApiKey {ApiKey} --PairingCode {PairingCode} --Seconds 300");
        Programs.WaitFor(() =>
        {
            using var client = new TcpClient();
            try { client.Connect(IPAddress.Loopback, port); return "listening"; }
            catch (SocketException) { return null; }
        }, "the CountDown stand-in");
    }

    public Uri Address { get; }

    public void Dispose()
    {
        _process.Kill(true);
        _process.Dispose();
    }
}
