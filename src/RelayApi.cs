/*
 * Sends JSON requests to one session endpoint and turns each reply into a Reply or an exception.
 * The constructor chooses the production host or, only for an exact local test argument pair, a
 * loopback host, and sets process-wide TLS and connection limits. Call serializes the request,
 * posts it, and maps oversize, HTTP and reply errors to distinct exceptions.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Garlavex
{
    internal sealed class RelayApi
    {
        internal const string Production = "https://relay.example";
        private readonly HttpClient http;
        private readonly string endpoint;
        internal bool IsLocal { get; private set; }

        internal RelayApi(string[] args)
        {
            string host = Production;
            if (args.Length != 0)
            {
                Uri uri;
                if (args.Length != 2 || args[0] != "--local" || !Uri.TryCreate(args[1], UriKind.Absolute, out uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1" || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.UserInfo.Length != 0) throw new ArgumentException("Yerel test: --local http://127.0.0.1:8741");
                host = uri.GetLeftPart(UriPartial.Authority);
                IsLocal = true;
            }
            endpoint = host + "/v1/oturum";
            // This setting applies to the whole process, not only to this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.FindServicePoint(new Uri(endpoint)).ConnectionLimit = 12;
            // Redirects are never followed, and a proxy is used only for the production host.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseDefaultCredentials = false, UseProxy = args.Length == 0 });
            http.Timeout = TimeSpan.FromSeconds(7);
        }

        internal async Task<Reply> Call(object request)
        {
            // A new serializer for each call, with a raised length limit that covers both the
            // request and the reply.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 3000000 };
            using (StringContent body = new StringContent(serializer.Serialize(request), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await http.PostAsync(endpoint, body))
            {
                // Checked before EnsureSuccessStatusCode so callers can tell an oversized request
                // from other HTTP failures.
                if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge) throw new RequestTooLargeException();
                response.EnsureSuccessStatusCode();
                Reply reply = serializer.Deserialize<Reply>(await response.Content.ReadAsStringAsync());
                if (reply == null) throw new InvalidOperationException("Sunucu yanıtı okunamadı.");
                // A non-empty Error field in a successful response is surfaced as an exception
                // carrying that text.
                if (!string.IsNullOrEmpty(reply.Error)) throw new InvalidOperationException(reply.Error);
                return reply;
            }
        }
    }
}
