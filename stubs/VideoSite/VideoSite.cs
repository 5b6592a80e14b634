// Stand-in for the video site https://videos.example/media/, which can't be reached here. It listens as an
// HTTP proxy on 127.0.0.1, answers CONNECT itself, then speaks TLS as videos.example with a self-signed
// certificate, and serves the files of one folder as video/mp4.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

public static class VideoSite
{
    public static void Main(string[] args)
    {
        Console.WriteLine("http_proxy=http://127.0.0.1:" + Start(args[0]));
        Thread.Sleep(Timeout.Infinite);
    }

    // Writes the certificate as FOLDER/videos.example.crt and returns the port it listens on.
    public static int Start(string folder)
    {
        var request = new CertificateRequest("CN=videos.example", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("videos.example");
        request.CertificateExtensions.Add(names.Build());
        var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        File.WriteAllText(Path.Combine(folder, "videos.example.crt"), certificate.ExportCertificatePem());
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, folder, certificate)).Start();
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static void Serve(TcpClient client, string folder, X509Certificate2 certificate)
    {
        try
        {
            using (client)
            {
                var proxy = client.GetStream();
                if (!ReadHead(proxy).StartsWith("CONNECT videos.example:443 "))
                {
                    return;
                }
                Write(proxy, "HTTP/1.1 200 Connection established\r\n\r\n");
                using var tls = new SslStream(proxy);
                tls.AuthenticateAsServer(certificate);
                string path = ReadHead(tls).Split(' ')[1];
                string file = Path.Combine(folder, Path.GetFileName(path));
                if (!path.StartsWith("/media/") || !File.Exists(file))
                {
                    Write(tls, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }
                using var content = File.OpenRead(file);
                Write(tls, "HTTP/1.1 200 OK\r\nContent-Type: video/mp4\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                content.CopyTo(tls);
            }
        }
        catch (Exception)
        {
            // A client that leaves early, as the host does for a file over its limit, or that refuses the
            // certificate, ends only its own connection.
        }
    }

    // Reads a request's head byte by byte, so nothing after its blank line is taken, and returns its first line.
    private static string ReadHead(Stream stream)
    {
        var head = new System.Text.StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            int next = stream.ReadByte();
            if (next < 0) throw new IOException();
            head.Append((char)next);
        }
        return head.ToString().Split("\r\n")[0];
    }

    private static void Write(Stream stream, string text) => stream.Write(System.Text.Encoding.ASCII.GetBytes(text));
}
