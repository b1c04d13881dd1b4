// Stand-in for ValdeVo's update server: a small HTTPS server on 127.0.0.1 that answers every
// GET with the manifest it was given. Its certificate (test-cert.pem, for localhost and
// 127.0.0.1, with test-key.pem) is a test certificate; the test run trusts it through
// SSL_CERT_FILE (tests/ValdeVo.Tests/test.runsettings).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace UpdateStandIn;

public sealed class ManifestServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;
    private readonly string _manifest;

    public ManifestServer(string manifestJson)
    {
        _manifest = manifestJson;
        var folder = AppContext.BaseDirectory;
        _certificate = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "test-cert.pem"), Path.Combine(folder, "test-key.pem"));
        _listener.Start();
        Url = $"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/manifest.json";
        _ = Task.Run(LoopAsync);
    }

    public string Url { get; }

    private async Task LoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var tls = new SslStream(client.GetStream());
                await tls.AuthenticateAsServerAsync(_certificate);
                var reader = new StreamReader(tls, Encoding.ASCII);
                while (await reader.ReadLineAsync() is { Length: > 0 }) { }
                var body = Encoding.UTF8.GetBytes(_manifest);
                var head = $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await tls.WriteAsync(Encoding.ASCII.GetBytes(head));
                await tls.WriteAsync(body);
            }
            catch (Exception) { }
        }
    }

    public void Dispose() => _listener.Stop();
}
