// Stand-in for the project's web service: the command-line options it is started with.
using System.Net;

namespace ServiceStandIn
{
    public sealed class Account
    {
        public string User;
        public string Password;
        public string Nickname;
    }

    public sealed class Options
    {
        public const string Usage =
            "usage: Service [--url https://IP:PORT] [--cert-out FILE] [--ca-bundle-out FILE]\n" +
            "               [--account user:password[:nickname]]... [--files DIR]";

        public IPAddress ListenIp = IPAddress.Loopback;
        public string ListenHost = "127.0.0.1";
        public int Port;
        public string CertOut;
        public string CaBundleOut;
        public List<Account> Accounts = new List<Account>();
        public string FilesDir;
        public List<string> AgentPaths = new List<string> { "/rhino/agent/", "/rhino/agent-beta/" };

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next()
                {
                    if (i + 1 >= args.Length) throw new ArgumentException("missing value after " + a);
                    return args[++i];
                }
                switch (a)
                {
                    case "--url": o.SetUrl(Next()); break;
                    case "--cert-out": o.CertOut = Next(); break;
                    case "--ca-bundle-out": o.CaBundleOut = Next(); break;
                    case "--account": o.Accounts.Add(ParseAccount(Next())); break;
                    case "--files": o.FilesDir = Path.GetFullPath(Next()); break;
                    default: throw new ArgumentException("unknown option " + a);
                }
            }
            if (o.FilesDir != null && !Directory.Exists(o.FilesDir)) throw new ArgumentException("--files: no such folder " + o.FilesDir);
            return o;
        }

        private void SetUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
                throw new ArgumentException("--url must be https://IP:PORT");
            string host = u.Host.Trim('[', ']');
            if (host == "localhost") host = "127.0.0.1";
            if (!IPAddress.TryParse(host, out var ip)) throw new ArgumentException("--url host must be an IP address or localhost");
            ListenIp = ip;
            ListenHost = host;
            Port = u.Port;
        }

        // user:password[:nickname] — the nickname is what follows the last colon when there are three or more parts.
        private static Account ParseAccount(string s)
        {
            int first = s.IndexOf(':');
            if (first <= 0) throw new ArgumentException("--account must be user:password[:nickname]");
            string user = s.Substring(0, first);
            string rest = s.Substring(first + 1);
            int last = rest.LastIndexOf(':');
            if (last < 0) return new Account { User = user, Password = rest, Nickname = user };
            return new Account { User = user, Password = rest.Substring(0, last), Nickname = rest.Substring(last + 1) };
        }
    }
}
