using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using RhinoAIRender.Agent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent
{
    public static class ViewportUploader
    {
        /// <summary>
        /// One shared client for all requests; 30 s covers each ticket, PUT and commit call
        /// separately.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // Upload already-encoded image bytes (e.g. a captured viewport JPEG) via the backend upload
        // ticket -> direct OSS PUT -> commit, returning the resolved commit URLs.
        // The object key is the tmpObjectKey issued by the ticket.
        // Pipeline: (1) POST /api/apptools/upload_ticket with size + content_type -> STS credentials + bucket/endpoint + tmpObjectKey + reservationId
        //           (2) PUT the raw bytes straight to https://<bucket>.<endpoint-host>/<objectKey> with an OSS V1 signature
        //           (3) POST /api/apptools/upload_commit with the reservation id -> signed_url / finalUrl / canonical_url
        // Throws when any step fails or the commit yields no URL.
        public static UploadCommitResult Upload(byte[] bytes, string contentType)
        {
            // Checked again here because Upload is public and can be called outside the executor.
            string token = RhinoAIRenderPlugin.Instance?.UserToken ?? "";
            if (string.IsNullOrEmpty(token)) throw new Exception("not signed in (open the AI Agent panel to sign in)");
            var total = Stopwatch.StartNew();

            JObject ticket = PostApptools("upload_ticket", token, new Dictionary<string, string>
            {
                ["source"] = "rhino",
                ["size_bytes"] = bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["content_type"] = contentType
            });
            long tTicket = total.ElapsedMilliseconds;
            string ak = Str(ticket, "accessKeyId");
            string sk = Str(ticket, "accessKeySecret");
            string sts = Str(ticket, "securityToken");
            string bucket = Str(ticket, "bucket");
            string endpoint = Str(ticket, "endpoint");
            string objectKey = Str(ticket, "tmpObjectKey");
            string reservationId = Str(ticket, "reservationId");
            // sk, sts and reservationId are not checked; the PUT or commit fails later if they are
            // missing.
            if (string.IsNullOrEmpty(ak) || string.IsNullOrEmpty(objectKey) || string.IsNullOrEmpty(bucket)) throw new Exception("upload ticket missing fields");

            // Signing + PUT is CPU/network work; no Rhino API calls here.
            OssPut(bucket, endpoint, objectKey, bytes, contentType, ak, sk, sts);
            // Timings are per step: each is subtracted from the running total so the log can show
            // where time went.
            long tPut = total.ElapsedMilliseconds - tTicket;

            JObject commit = PostApptools("upload_commit", token, new Dictionary<string, string>
            {
                ["reservation_id"] = reservationId
            });
            long tCommit = total.ElapsedMilliseconds - tTicket - tPut;
            var resolved = UploadCommitResult.Parse(commit);
            if (resolved == null) throw new Exception("upload commit returned no url");
            Rhino.RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "[DesignToolbox] upload {0} KB — ticket {1} ms + put {2} ms + commit {3} ms = {4} ms",
                bytes.Length / 1024, tTicket, tPut, tCommit, total.ElapsedMilliseconds));
            return resolved;
        }

        // POST a device-token form request to /api/apptools/<action>; unwrap {code,msg,data} and return data.
        private static JObject PostApptools(string action, string appToken, Dictionary<string, string> form)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, $"{Config.BaseUrl}/api/apptools/{action}"))
            {
                req.Content = new FormUrlEncodedContent(form);
                req.Headers.TryAddWithoutValidation("AppToken", appToken);
                using (var resp = Http.Send(req))
                {
                    string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    JObject env;
                    try { env = JObject.Parse(body); }
                    catch { throw new Exception($"apptools/{action} bad response: {Trunc(body, 200)}"); }
                    // A missing code counts as failure; only code 1 is success.
                    if ((env.Value<int?>("code") ?? 0) != 1)
                        throw new Exception($"apptools/{action} failed: {env["msg"]?.ToString() ?? Trunc(body, 200)}");
                    // The payload is taken from data, then msg, then the whole envelope.
                    return (env["data"] as JObject) ?? (env["msg"] as JObject) ?? env;
                }
            }
        }

        // Direct OSS PUT with an OSS V1 signature. STRING_TO_SIGN = VERB \n Content-MD5 \n Content-Type \n Date \n
        // CanonicalizedOSSHeaders + CanonicalizedResource; x-oss-security-token is signed and also sent as a header.
        // Signature = Base64(HMAC-SHA1(key, string)).
        private static void OssPut(string bucket, string endpoint, string key, byte[] bytes, string contentType, string ak, string sk, string sts)
        {
            var date = DateTimeOffset.UtcNow;
            // The "r" format yields RFC 1123 GMT text, which must equal the Date header sent, or
            // the signature check fails.
            string dateStr = date.ToString("r", CultureInfo.InvariantCulture); // RFC 1123, GMT
            string canonHeaders = $"x-oss-security-token:{sts}\n";
            string canonRes = $"/{bucket}/{key}";
            // Content-MD5 is left empty, hence the blank line after PUT; Content-Type must match
            // the header set on the request.
            string stringToSign = $"PUT\n\n{contentType}\n{dateStr}\n{canonHeaders}{canonRes}";
            string sig;
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(sk)))
                sig = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));

            // Bucket-qualify the endpoint host: https://<bucket>.<host>/<key>.
            string host = (endpoint ?? "").Trim();
            int scheme = host.IndexOf("://", StringComparison.Ordinal);
            // Any scheme and path are stripped; the PUT always goes over https to the bare host.
            if (scheme >= 0) host = host.Substring(scheme + 3);
            int slash = host.IndexOf('/');
            if (slash >= 0) host = host.Substring(0, slash);
            if (string.IsNullOrEmpty(host)) throw new Exception("upload endpoint missing host");
            // An endpoint already prefixed with the bucket is not prefixed twice, e.g. b.host
            // stays b.host rather than b.b.host.
            string qualified = host.StartsWith(bucket + ".", StringComparison.OrdinalIgnoreCase) ? host : bucket + "." + host;
            string url = "https://" + qualified + "/" + key;

            using (var req = new HttpRequestMessage(HttpMethod.Put, url))
            {
                req.Content = new ByteArrayContent(bytes);
                req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                // Setting the typed Date header from the same instant keeps it byte-identical to
                // dateStr.
                req.Headers.Date = date;                                         // -> Date header == signed dateStr
                req.Headers.TryAddWithoutValidation("Authorization", "OSS " + ak + ":" + sig);
                req.Headers.TryAddWithoutValidation("x-oss-security-token", sts);
                using (var resp = Http.Send(req))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        throw new Exception($"OSS PUT {(int)resp.StatusCode}: {Trunc(body, 300)}");
                    }
                }
            }
        }

        private static string Str(JObject o, string key) => o?[key]?.ToString();
        /// <summary>
        /// Caps error text taken from response bodies; null passes through unchanged.
        /// </summary>
        private static string Trunc(string s, int n) => (s != null && s.Length > n) ? s.Substring(0, n) : s;
    }
}
