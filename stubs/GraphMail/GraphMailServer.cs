// Stand-in for Microsoft Graph mail (see Program.cs). Answers
//   POST /<tenant>/oauth2/v2.0/token  (form: grant_type=client_credentials, client_id, client_secret, scope)
//        with {"token_type":"Bearer","expires_in":3599,"access_token":"<token>"}
//   POST /v1.0/users/<sender>/sendMail  (Authorization: Bearer <token>; {"message":{subject, body{content},
//        toRecipients[{emailAddress{address}}]}}) with 202, keeping the mail.
// Errors answer as Graph does: {"error":...} with 400, 401 or 404.

using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GraphMail
{
    public class GraphMailServer
    {
        public record Mail(string sender, string to, string subject, string body);

        private readonly HttpListener m_listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> m_tokens = new ConcurrentDictionary<string, string>();
        private readonly TextWriter m_log;

        public ConcurrentQueue<Mail> Mails { get; } = new ConcurrentQueue<Mail>();
        public string Address { get; }

        public GraphMailServer(int port, TextWriter log)
        {
            Address = "http://127.0.0.1:" + port + "/";
            m_listener.Prefixes.Add(Address);
            m_log = TextWriter.Synchronized(log);
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = m_listener.GetContext();
                    new Thread(() => Serve(context)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = request.Url.AbsolutePath;
            (int status, string reply) = (404, "{\"error\":{\"code\":\"ResourceNotFound\",\"message\":\"No such resource.\"}}");
            try
            {
                if (request.HttpMethod == "POST" && Regex.IsMatch(path, "^/[^/]+/oauth2/v2.0/token$"))
                {
                    (status, reply) = IssueToken(System.Web.HttpUtility.ParseQueryString(text));
                }
                else if (request.HttpMethod == "POST" && Regex.Match(path, "^/v1.0/users/([^/]+)/sendMail$") is { Success: true } match)
                {
                    (status, reply) = SendMail(Uri.UnescapeDataString(match.Groups[1].Value), request.Headers["Authorization"], text);
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
            {
                (status, reply) = (400, "{\"error\":{\"code\":\"BadRequest\",\"message\":" + JsonSerializer.Serialize(ex.Message) + "}}");
            }
            byte[] data = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        private (int, string) IssueToken(System.Collections.Specialized.NameValueCollection form)
        {
            if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
            {
                return (400, "{\"error\":\"invalid_request\",\"error_description\":\"client_credentials with client_id and client_secret expected.\"}");
            }
            string token = Guid.NewGuid().ToString("N");
            m_tokens[token] = form["client_id"];
            // Any non-empty client_id and client_secret get a token here, and scope is ignored,
            // unlike the Microsoft identity platform, which checks the secret and requires a
            // scope.
            return (200, "{\"token_type\":\"Bearer\",\"expires_in\":3599,\"access_token\":\"" + token + "\"}");
        }

        private (int, string) SendMail(string sender, string authorization, string text)
        {
            // Tokens here never expire despite the advertised 3599 seconds, and any token may send
            // as any sender, whereas Graph rejects expired tokens and checks the application's
            // mail permission for that mailbox.
            if (authorization == null || !authorization.StartsWith("Bearer ") || !m_tokens.ContainsKey(authorization.Substring(7)))
            {
                return (401, "{\"error\":{\"code\":\"InvalidAuthenticationToken\",\"message\":\"Access token is empty or invalid.\"}}");
            }
            JsonElement message = JsonDocument.Parse(text).RootElement.GetProperty("message");
            foreach (JsonElement recipient in message.GetProperty("toRecipients").EnumerateArray())
            {
                var mail = new Mail(sender, recipient.GetProperty("emailAddress").GetProperty("address").GetString(),
                    message.GetProperty("subject").GetString(), message.GetProperty("body").GetProperty("content").GetString());
                Mails.Enqueue(mail);
                m_log.WriteLine("Mail from " + mail.sender + " to " + mail.to + ": " + mail.subject);
            }
            return (202, "");
        }
    }
}
