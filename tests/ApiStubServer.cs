using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BraleDex.Tests;

/// <summary>Starts the built API stand-in (stubs/ApiServer) on a free loopback port.</summary>
public sealed class ApiStubServer : IDisposable
{
    private readonly Process _process;
    public string BaseUrl { get; }

    public ApiStubServer()
    {
        // Port 0 lets the system choose a free port, which is read back and then released for the
        // server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/api";

        var dll = ProgramsTests.Built("stubs/ApiServer", "ApiServer.dll");
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        info.ArgumentList.Add(dll);
        info.ArgumentList.Add("--urls");
        info.ArgumentList.Add($"http://127.0.0.1:{port}");
        _process = Process.Start(info)!;
        // Reading the redirected output keeps the server from blocking on a full pipe.
        _process.BeginOutputReadLine();

        using var client = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try
            {
                // .Result wraps refused connections in an AggregateException, which is caught so
                // that polling continues while the server is still starting.
                if (client.GetAsync(BaseUrl + "/app/contact").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(100);
        }
        Dispose();
        throw new InvalidOperationException("The API stand-in did not start.");
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}
