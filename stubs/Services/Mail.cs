// Stand-in for the mail the platform sends: the SMTP server that MailHelper reaches (the contour's env group Mail
// points at this machine: Provider smtp, SmtpHost 127.0.0.1, SmtpPort the port of Mail:Listen), and the delivery
// service's Delivery.SendEmail. Each mail received is kept as one .eml file in the folder that Mail:Folder names.
// The server speaks ESMTP with STARTTLS (MailHelper always asks for it) on a certificate of its own, made at start,
// which this program trusts; any user and password are accepted.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Hub.Host;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace Hub.Services
{
    /// <summary>
    /// Runs a local SMTP listener and writes each mail it receives, plus each Delivery.SendEmail
    /// call, to the mail folder through Keep, which prefixes the envelope headers. The constructor
    /// starts the listener and launches the accept loop without awaiting it. It also puts the
    /// certificate's hash into a static set that a process-wide ServicePointManager validation
    /// callback consults, replacing whatever callback was set before. Each connection runs Session
    /// on its own task; after STARTTLS the reader and writer are rebuilt over the SslStream, and
    /// after each DATA the sender and recipients are cleared. DeliverySendEmail builds a base64
    /// MIME message itself and calls Keep directly, so that mail never passes through the listener.
    /// Dispose cancels the accept loop and stops the listener.
    /// </summary>
    public sealed class MailServer : IHostService, IDisposable
    {
        private readonly TcpListener _listener;
        private readonly X509Certificate2 _certificate;
        private readonly CancellationTokenSource _stop = new();

        public MailServer(HubSettings settings)
        {
            Folder = ServicePlaces.Folder(settings, "Mail.Folder", "data/mail");
            var (address, port) = ServicePlaces.Address(settings, "Mail.Listen", "127.0.0.1:2525");
            _certificate = Certificate();
            TrustOwnCertificate(_certificate);
            _listener = new TcpListener(address, port);
            _listener.Start();
            Host = address.ToString();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Accept();
        }

        public string Folder { get; }
        public string Host { get; }
        public int Port { get; }

        /// <summary>Keeps one mail: the message as it came, with the envelope first.</summary>
        public string Keep(string from, IEnumerable<string> to, string message)
        {
            var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml";
            var envelope = $"X-Envelope-From: <{from}>\r\nX-Envelope-To: {string.Join(", ", to.Select(t => "<" + t + ">"))}\r\n";
            File.WriteAllText(Path.Combine(Folder, name), envelope + message, new UTF8Encoding(false));
            return name;
        }

        private static X509Certificate2 Certificate()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
        }

        private static readonly HashSet<string> Trusted = new();

        /// <summary>SmtpClient checks the server's certificate through ServicePointManager: the mail stand-in's own certificates pass, others as before.</summary>
        private static void TrustOwnCertificate(X509Certificate2 certificate)
        {
            lock (Trusted)
            {
                Trusted.Add(certificate.GetCertHashString());
#pragma warning disable SYSLIB0014
                ServicePointManager.ServerCertificateValidationCallback = (_, cert, _, errors) =>
                    errors == SslPolicyErrors.None || cert != null && Trusted.Contains(cert.GetCertHashString());
#pragma warning restore SYSLIB0014
            }
        }

        private async Task Accept()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_stop.Token);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(async () =>
                {
                    using (client)
                        try
                        {
                            await Session(client.GetStream());
                        }
                        catch (Exception e) when (e is IOException or SocketException or AuthenticationException or ObjectDisposedException)
                        {
                        }
                });
            }
        }

        /// <summary>One SMTP session: EHLO, STARTTLS, AUTH LOGIN, MAIL FROM, RCPT TO, DATA, QUIT.</summary>
        private async Task Session(Stream stream)
        {
            var (reader, writer) = Open(stream);
            await writer.WriteLineAsync("220 localhost ESMTP hub mail stand-in");
            string from = null;
            var to = new List<string>();
            string line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                var space = line.IndexOf(' ');
                var verb = (space < 0 ? line : line[..space]).ToUpperInvariant();
                var argument = space < 0 ? "" : line[(space + 1)..].Trim();
                switch (verb)
                {
                    case "EHLO":
                        await writer.WriteLineAsync("250-localhost");
                        await writer.WriteLineAsync("250-8BITMIME");
                        await writer.WriteLineAsync(stream is SslStream ? "250 AUTH LOGIN" : "250 STARTTLS");
                        break;
                    case "STARTTLS":
                        await writer.WriteLineAsync("220 Ready to start TLS");
                        var tls = new SslStream(stream);
                        await tls.AuthenticateAsServerAsync(_certificate);
                        stream = tls;
                        (reader, writer) = Open(stream);
                        break;
                    case "AUTH":
                        if (argument.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length == 1)
                        {
                            await writer.WriteLineAsync("334 VXNlcm5hbWU6");
                            await reader.ReadLineAsync();
                        }
                        await writer.WriteLineAsync("334 UGFzc3dvcmQ6");
                        await reader.ReadLineAsync();
                        await writer.WriteLineAsync("235 2.7.0 Authentication successful");
                        break;
                    case "MAIL":
                        from = Address(argument);
                        to.Clear();
                        await writer.WriteLineAsync("250 2.1.0 Ok");
                        break;
                    case "RCPT":
                        to.Add(Address(argument));
                        await writer.WriteLineAsync("250 2.1.5 Ok");
                        break;
                    case "DATA":
                        if (from == null || to.Count == 0)
                        {
                            await writer.WriteLineAsync("503 5.5.1 MAIL and RCPT first");
                            break;
                        }
                        await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                        var message = new StringBuilder();
                        while ((line = await reader.ReadLineAsync()) != null && line != ".")
                            message.Append(line.StartsWith("..") ? line[1..] : line).Append("\r\n");
                        var kept = Keep(from, to, message.ToString());
                        await writer.WriteLineAsync("250 2.0.0 Ok: queued as " + Path.GetFileNameWithoutExtension(kept));
                        from = null;
                        to.Clear();
                        break;
                    case "QUIT":
                        await writer.WriteLineAsync("221 2.0.0 Bye");
                        return;
                    default:
                        await writer.WriteLineAsync("502 5.5.2 Command not recognized");
                        break;
                }
            }
        }

        private static (StreamReader, StreamWriter) Open(Stream stream) =>
            (new StreamReader(stream, Encoding.UTF8, false, 4096, true), new StreamWriter(stream, new UTF8Encoding(false), 4096, true) { AutoFlush = true, NewLine = "\r\n" });

        private static string Address(string argument)
        {
            var start = argument.IndexOf('<');
            var end = argument.IndexOf('>');
            return start >= 0 && end > start ? argument[(start + 1)..end] : argument[(argument.IndexOf(':') + 1)..].Trim();
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
        }
    }

    /// <summary>Delivery.SendEmail: the delivery service takes a mail and hands it to the mail folder.</summary>
    [Command("Delivery.SendEmail", Exposure.Internal)]
    public class DeliverySendEmail : IRawCommandHandler
    {
        private readonly MailServer _mail;

        public DeliverySendEmail(MailServer mail) => _mail = mail;

        public Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var to = (command.Pick("AddressesTo") as JArray)?.Select(a => (string)a).ToList() ?? new List<string>();
            var from = command.Text("FromAddress") ?? "noreply@localhost";
            var html = command.Text("HtmlMessage");
            var text = command.Text("Message");
            if (string.IsNullOrEmpty(html) && string.IsNullOrEmpty(text))
                throw new SALCommandException("ValidationFailed", "Письмо без тела");
            var id = Guid.NewGuid().ToString("N");
            var message = new StringBuilder()
                .Append($"Message-ID: <{id}@localhost>\r\n")
                .Append($"Date: {DateTime.UtcNow:R}\r\n")
                .Append($"From: {from}\r\n")
                .Append($"To: {string.Join(", ", to)}\r\n")
                .Append($"Subject: =?utf-8?B?{Convert.ToBase64String(Encoding.UTF8.GetBytes(command.Text("Subject") ?? ""))}?=\r\n")
                .Append("MIME-Version: 1.0\r\n")
                .Append($"Content-Type: {(string.IsNullOrEmpty(html) ? "text/plain" : "text/html")}; charset=utf-8\r\n")
                .Append("Content-Transfer-Encoding: base64\r\n\r\n")
                .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(html) ? text : html), Base64FormattingOptions.InsertLineBreaks))
                .Append("\r\n");
            _mail.Keep(from, to, message.ToString());
            return Task.FromResult(new JObject { ["Success"] = true, ["MessageId"] = id, ["To"] = new JArray(to) });
        }
    }
}
