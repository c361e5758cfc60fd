// Stand-in for the project's web service: in-memory accounts, issued tokens, upload reservations and stored objects.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace ServiceStandIn
{
    public sealed class Reservation
    {
        public string Id;
        public string Token;
        public string TmpKey;
        public string Ext;
        public string ContentType;
        public long SizeBytes;
        public string AccessKeyId;
        public string AccessKeySecret;
        public string SecurityToken;
        public DateTimeOffset Expires;
        public bool Committed;
    }

    public sealed class StoredObject
    {
        public byte[] Bytes;
        public string ContentType;
        public string ETag;
    }

    public sealed class Store
    {
        public static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(15);
        public static readonly TimeSpan SignedUrlLifetime = TimeSpan.FromHours(1);

        private readonly Dictionary<string, Account> _accounts;
        private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, Reservation> _reservations = new ConcurrentDictionary<string, Reservation>();
        private readonly ConcurrentDictionary<string, Reservation> _byAccessKey = new ConcurrentDictionary<string, Reservation>();
        public readonly ConcurrentDictionary<string, StoredObject> Objects = new ConcurrentDictionary<string, StoredObject>();

        // The service's own key pair, used to sign the GET URLs it hands out at commit.
        public readonly string ServiceAccessKeyId = "SVC" + RandomHex(8).ToUpperInvariant();
        public readonly string ServiceAccessKeySecret = RandomBase64(30);

        public Store(IEnumerable<Account> accounts)
        {
            _accounts = new Dictionary<string, Account>(StringComparer.Ordinal);
            foreach (var a in accounts) _accounts[a.User] = a;
        }

        public Account Login(string user, string password)
        {
            if (user == null || password == null) return null;
            if (!_accounts.TryGetValue(user, out var a)) return null;
            if (!FixedEquals(a.Password, password)) return null;
            return a;
        }

        public string IssueToken(Account a)
        {
            string token = RandomHex(32);
            _tokens[token] = a.User;
            return token;
        }

        public bool IsToken(string token) => !string.IsNullOrEmpty(token) && _tokens.ContainsKey(token);

        public Reservation Reserve(string token, long size, string contentType)
        {
            string id = RandomHex(16);
            string ext = ExtFor(contentType);
            var r = new Reservation
            {
                Id = id,
                Token = token,
                TmpKey = "tmp/" + id + "." + ext,
                Ext = ext,
                ContentType = contentType,
                SizeBytes = size,
                AccessKeyId = "STS." + RandomHex(12).ToUpperInvariant(),
                AccessKeySecret = RandomBase64(30),
                SecurityToken = RandomBase64(48),
                Expires = DateTimeOffset.UtcNow + TicketLifetime
            };
            _reservations[id] = r;
            _byAccessKey[r.AccessKeyId] = r;
            return r;
        }

        public Reservation FindReservation(string id) => id != null && _reservations.TryGetValue(id, out var r) ? r : null;
        public Reservation FindByAccessKey(string ak) => ak != null && _byAccessKey.TryGetValue(ak, out var r) ? r : null;

        private static string ExtFor(string contentType)
        {
            switch ((contentType ?? "").Split(';')[0].Trim().ToLowerInvariant())
            {
                case "image/jpeg": return "jpg";
                case "image/png": return "png";
                case "image/webp": return "webp";
                default: return "bin";
            }
        }

        public static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        private static string RandomBase64(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).Replace('+', 'x').Replace('/', 'y');

        public static bool FixedEquals(string a, string b) =>
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a ?? ""), Encoding.UTF8.GetBytes(b ?? ""));
    }

    // OSS V1 signatures: Base64(HMAC-SHA1(secret, stringToSign)).
    public static class OssSignature
    {
        public static string Sign(string secret, string stringToSign)
        {
            using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secret));
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
        }

        // VERB \n Content-MD5 \n Content-Type \n Date \n CanonicalizedOSSHeaders CanonicalizedResource
        public static string HeaderStringToSign(string verb, string contentMd5, string contentType, string date,
            IEnumerable<KeyValuePair<string, string>> ossHeaders, string bucket, string key)
        {
            var sb = new StringBuilder();
            sb.Append(verb).Append('\n').Append(contentMd5).Append('\n').Append(contentType).Append('\n').Append(date).Append('\n');
            foreach (var h in ossHeaders
                         .Select(h => new KeyValuePair<string, string>(h.Key.ToLowerInvariant(), h.Value.Trim()))
                         .Where(h => h.Key.StartsWith("x-oss-"))
                         .OrderBy(h => h.Key, StringComparer.Ordinal))
                sb.Append(h.Key).Append(':').Append(h.Value).Append('\n');
            // The canonicalized resource is only /bucket/key. OSS also appends signed
            // sub-resources from the query string, such as acl, uploads, partNumber or uploadId.
            // Here they are left out, so only plain object PUTs with no such parameters match what
            // OSS would compute.
            sb.Append('/').Append(bucket).Append('/').Append(key);
            return sb.ToString();
        }

        // Query-string signed GET: VERB \n \n \n Expires \n CanonicalizedResource
        public static string UrlStringToSign(long expires, string bucket, string key) =>
            "GET\n\n\n" + expires.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n/" + bucket + "/" + key;
    }
}
