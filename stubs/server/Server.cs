// Stand-in: the vendor's HTTPS servers (reports.example, rules.example, licensing.example) on 127.0.0.1:443,
// started by stubs/with-servers.sh. Usage: lanbera-servers.exe <certificate.pfx> <reports folder> <signed rules.tzg>
// A diagnostics POST is stored as <reportId>.json and answered 201; the rules address serves the signed database;
// the purchase check always refuses (403).
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

static class Server {
    static X509Certificate2 certificate;
    static string reports, rules;

    static void Main(string[] args) {
        certificate = new X509Certificate2(args[0], "");
        reports = args[1];
        rules = args[2];
        var listener = new TcpListener(IPAddress.Loopback, 443);
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:443");
        while (true) {
            var client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    static void Serve(TcpClient client) {
        try {
            using (client)
            using (var ssl = new SslStream(client.GetStream())) {
                ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                var head = ReadHead(ssl).Split(new[] { "\r\n" }, StringSplitOptions.None);
                var request = head[0].Split(' ');
                long length = 0;
                foreach (var line in head) {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = long.Parse(line.Substring(15).Trim());
                    if (line.Equals("Expect: 100-continue", StringComparison.OrdinalIgnoreCase)) Write(ssl, "HTTP/1.1 100 Continue\r\n\r\n");
                }
                if (length > 1048576) { Answer(ssl, 413, "Payload Too Large", "text/plain", new byte[0]); return; }
                var body = new byte[length];
                for (int read = 0, n; read < length; read += n) if ((n = ssl.Read(body, read, body.Length - read)) == 0) throw new EndOfStreamException();
                Console.WriteLine(head[0]);
                Route(ssl, request[0], request[1], body);
            }
        } catch (Exception e) {
            Console.Error.WriteLine(e.GetType().Name + ": " + e.Message);
        }
    }

    static void Route(Stream s, string method, string path, byte[] body) {
        if (method == "POST" && path == "/home/installer-diagnostics.php") {
            var id = new byte[8];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(id);
            var reportId = "TZH-" + BitConverter.ToString(id).Replace("-", "");
            File.WriteAllBytes(Path.Combine(reports, reportId + ".json"), body);
            Console.WriteLine("stored report " + reportId);
            Answer(s, 201, "Created", "application/json", Encoding.UTF8.GetBytes("{\"reportId\":\"" + reportId + "\"}"));
        } else if (method == "GET" && path == "/tv-box-guard/rules/current.tzg") {
            Answer(s, 200, "OK", "application/octet-stream", File.ReadAllBytes(rules));
        } else if (method == "POST" && path == "/app/purchase-check.php") {
            Answer(s, 403, "Forbidden", "application/json", Encoding.UTF8.GetBytes("{\"status\":\"purchase_required\"}"));
        } else {
            Answer(s, 404, "Not Found", "text/plain", Encoding.UTF8.GetBytes("not found"));
        }
    }

    static string ReadHead(Stream s) {
        var head = new StringBuilder();
        while (head.Length < 4 || head[head.Length - 1] != '\n' || head[head.Length - 3] != '\n') {
            int b = s.ReadByte();
            if (b < 0 || head.Length > 16384) throw new IOException("bad request head");
            head.Append((char)b);
        }
        return head.ToString(0, head.Length - 4);
    }

    static void Answer(Stream s, int status, string reason, string type, byte[] body) {
        Write(s, "HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
        s.Write(body, 0, body.Length);
        s.Flush();
    }

    static void Write(Stream s, string text) {
        var bytes = Encoding.ASCII.GetBytes(text);
        s.Write(bytes, 0, bytes.Length);
    }
}
