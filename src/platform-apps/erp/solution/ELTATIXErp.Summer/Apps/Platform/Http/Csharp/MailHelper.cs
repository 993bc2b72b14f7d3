/*
 * Sends one email through either SMTP or the Resend HTTP API, chosen by the Provider value in a
 * settings JObject. SendAsync checks provider, sender, recipient and body, then hands off to
 * SendSmtpAsync or SendResendAsync. Each of those reads its own credential keys from the same
 * settings object. Configuration and delivery failures surface as InvalidOperationException whose
 * message starts with MailNotConfigured or MailSendFailed, so callers can tell them apart by
 * prefix. On success the returned id is prefixed with the provider name.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

/// <summary>Доставка писем в платформе — вендор-агностичная прослойка: SMTP | Resend.</summary>
public static class MailHelper
{
    /// <summary>
    /// Отправляет письмо. settings — JObject настроек (PlatformSettings.Mail). Бросает
    /// InvalidOperationException с маркерами: MailNotConfigured | MailSendFailed.
    /// Возвращает id провайдера ("smtp:…" | "resend:<id>").
    /// </summary>
    public static async Task<string> SendAsync(JObject settings, string to, string subject, string html, string text)
    {
        // Trimming and lower-casing lets " SMTP " match "smtp"; a missing key becomes "" and fails
        // the check below.
        var provider = ((string)settings["Provider"] ?? "").Trim().ToLowerInvariant();
        var from = ((string)settings["From"] ?? "").Trim();
        if (string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(from))
        {
            throw new InvalidOperationException("MailNotConfigured: env Mail/Provider и Mail/From не заданы");
        }
        // Only a rough check that the string is non-blank and contains "@"; stricter parsing
        // happens later in ParseAddress or at the API.
        if (string.IsNullOrWhiteSpace(to) || !to.Contains("@"))
        {
            throw new InvalidOperationException("MailSendFailed: адрес получателя пуст");
        }
        // One body is enough; each non-empty body is added separately further down.
        if (string.IsNullOrEmpty(html) && string.IsNullOrEmpty(text))
        {
            throw new InvalidOperationException("MailSendFailed: письмо без тела");
        }
        if (provider == "smtp")
        {
            return await SendSmtpAsync(settings, from, to, subject, html, text);
        }
        if (provider == "resend")
        {
            return await SendResendAsync(settings, from, to, subject, html, text);
        }
        // An unrecognised provider counts as a configuration error rather than a send failure.
        throw new InvalidOperationException("MailNotConfigured: Mail/Provider '" + provider + "' неизвестен (smtp | resend)");
    }

    private static async Task<string> SendSmtpAsync(JObject settings, string from, string to, string subject, string html, string text)
    {
        var host = (string)settings["SmtpHost"];
        int port; var port_ok = int.TryParse((string)settings["SmtpPort"], out port);
        var user = (string)settings["SmtpUser"];
        var password = (string)settings["SmtpPassword"];
        // Port is left out of this check because it has a default.
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("MailNotConfigured: env Mail/SmtpHost, Mail/SmtpUser, Mail/SmtpPassword не заданы");
        }
        if (!port_ok) port = 25;
        using (var message = new MailMessage())
        {
            message.From = ParseAddress(from);
            message.To.Add(ParseAddress(to));
            message.Subject = subject ?? "";
            message.SubjectEncoding = Encoding.UTF8;
            var reply_to = (string)settings["ReplyTo"];
            if (!string.IsNullOrEmpty(reply_to))
            {
                message.ReplyToList.Add(ParseAddress(reply_to));
            }
            if (!string.IsNullOrEmpty(text))
            {
                // Plain text goes in before HTML, so the HTML view comes last among the
                // alternatives.
                message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(text, Encoding.UTF8, "text/plain"));
            }
            if (!string.IsNullOrEmpty(html))
            {
                message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(html, Encoding.UTF8, "text/html"));
            }
            using (var client = new SmtpClient(host, port))
            {
                client.EnableSsl = true;
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential(user, password);
                // The value is in milliseconds, so this is 20 seconds, the same limit as the
                // HttpClient in the Resend path.
                client.Timeout = 20000;
                try
                {
                    await client.SendMailAsync(message);
                }
                catch (SmtpException e)
                {
                    // Only SmtpException is converted; the message carries host, port and SMTP
                    // status code for diagnosis.
                    throw new InvalidOperationException("MailSendFailed: SMTP " + host + ":" + port + " — " + e.StatusCode + " " + e.Message);
                }
                // This id is a GUID generated locally in 32-hex-digit "N" form, not an id returned
                // by the server.
                return "smtp:" + Guid.NewGuid().ToString("N");
            }
        }
    }

    private static async Task<string> SendResendAsync(JObject settings, string from, string to, string subject, string html, string text)
    {
        var key = (string)settings["ResendApiKey"];
        if (string.IsNullOrEmpty(key))
        {
            throw new InvalidOperationException("MailNotConfigured: env Mail/ResendApiKey не задан");
        }
        // The recipient is sent as a one-element array; html, text and reply_to are added only
        // when non-empty.
        var body = new JObject { ["from"] = from, ["to"] = new JArray(to.Trim()), ["subject"] = subject ?? "" };
        if (!string.IsNullOrEmpty(html)) body["html"] = html;
        if (!string.IsNullOrEmpty(text)) body["text"] = text;
        var reply_to = (string)settings["ReplyTo"];
        if (!string.IsNullOrEmpty(reply_to)) body["reply_to"] = reply_to;
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
        using (var request = new HttpRequestMessage(HttpMethod.Post, "https://api.resend.com/emails"))
        {
            request.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                // TaskCanceledException also covers the 20-second HttpClient timeout, so a timeout
                // shows up as "unavailable".
                throw new InvalidOperationException("MailSendFailed: Resend недоступен — " + e.Message);
            }
            var raw = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The response body is cut to 300 characters to keep the exception message
                // bounded; a 1000-character error body yields its first 300.
                var brief = raw.Length > 300 ? raw.Substring(0, 300) : raw;
                throw new InvalidOperationException("MailSendFailed: Resend ответил " + (int)response.StatusCode + " " + brief);
            }
            // A successful response is parsed as a JSON object and its "id" field becomes the
            // suffix after "resend:".
            var id = (string)JObject.Parse(raw)["id"];
            return "resend:" + id;
        }
    }

    private static MailAddress ParseAddress(string value)
    {
        // Surrounding whitespace is trimmed before MailAddress parses the value, and any display
        // name is encoded as UTF-8.
        return new MailAddress(value.Trim(), null, Encoding.UTF8);
    }
}
