using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace VelvaRel.Stubs;

/// <summary>
/// Stand-in for the launcher's CDN (launcher-cdn.example), which can't be had here. Reached as an
/// HTTPS proxy on 127.0.0.1: it answers CONNECT, does the TLS handshake with a self-signed
/// certificate for launcher-cdn.example (written as PEM, for SSL_CERT_FILE), and serves the files
/// of a folder. Usage: cdn &lt;folder&gt; &lt;port&gt; &lt;cert.pem&gt;
/// </summary>
public static class CdnServer
{
    private const string Host = "launcher-cdn.example";

    /// <summary>Everything up to the first await runs at once, so the returned task means listening.</summary>
    public static async Task Main(string[] args)
    {
        var (folder, port, pemPath) = (args[0], int.Parse(args[1]), args[2]);
        var request = new CertificateRequest("CN=" + Host, ECDsa.Create(), HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(Host);
        request.CertificateExtensions.Add(san.Build());
        var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(3));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        File.WriteAllText(pemPath, cert.ExportCertificatePem());
        while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync(), folder, cert);
    }

    private static async Task ServeAsync(TcpClient client, string folder, X509Certificate2 cert)
    {
        using var _ = client;
        var net = client.GetStream();
        await ReadHeadAsync(net);
        await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
        using var tls = new SslStream(net);
        await tls.AuthenticateAsServerAsync(cert);
        var path = Path.Combine(folder, (await ReadHeadAsync(tls)).Split(' ')[1].TrimStart('/'));
        var body = File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        var status = body is null ? "404 Not Found" : "200 OK";
        await tls.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"));
        if (body is not null) await tls.WriteAsync(body);
    }

    /// <summary>Reads a request's line and headers, up to the blank line that ends them.</summary>
    private static async Task<string> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var b = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(b) == 1) head.Append((char)b[0]);
        return head.ToString();
    }
}
