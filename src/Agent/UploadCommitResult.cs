using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent
{
    // Resolved view of the upload_commit response. signed_url may be omitted when the object is already
    // complete, in which case we fall back to finalUrl and then canonical_url.
    public sealed class UploadCommitResult
    {
        public string Url { get; }           // accessible/signed URL = signed_url ?? finalUrl ?? canonical_url
        public string CanonicalUrl { get; }  // stable URL for persistent references = canonical_url ?? finalUrl ?? signed_url
        public string ObjectKey { get; }     // optional OSS object key

        public UploadCommitResult(string url, string canonicalUrl, string objectKey = null)
        {
            Url = url;
            // An empty canonical URL collapses to the accessible URL, so CanonicalUrl is non-empty
            // whenever url is.
            CanonicalUrl = string.IsNullOrEmpty(canonicalUrl) ? url : canonicalUrl;
            ObjectKey = objectKey;
        }

        // data JObject payload — returns null when no URL can be resolved (signed_url/finalUrl/canonical_url all missing).
        // Missing signed_url is not fatal: finalUrl/canonical_url still identify a usable accessible image.
        public static UploadCommitResult Parse(JObject commit)
        {
            if (commit == null) return null;
            string signedUrl = Clean(commit["signed_url"]);
            string finalUrl = Clean(commit["finalUrl"]);
            string canonical = Clean(commit["canonical_url"]);
            string objectKey = Clean(commit["object_key"]);
            // Precedence differs by purpose: the accessible URL prefers the signed link, the
            // canonical URL prefers the stable one.
            string accessibleUrl = signedUrl ?? finalUrl ?? canonical;
            if (accessibleUrl == null) return null;
            string canonicalUrl = canonical ?? finalUrl ?? signedUrl;
            return new UploadCommitResult(accessibleUrl, canonicalUrl, objectKey);
        }

        private static string Clean(JToken t)
        {
            // A JSON null token is treated like a missing key; whitespace-only values also count
            // as missing below.
            string s = (t == null || t.Type == JTokenType.Null) ? null : t.ToString();
            if (s == null) return null;
            s = s.Trim();
            return s.Length == 0 ? null : s;
        }
    }
}
