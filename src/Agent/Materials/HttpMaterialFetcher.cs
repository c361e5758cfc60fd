using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoAIRender.Agent.Materials
{
    /// <summary>
    /// The <see cref="IMaterialFetcher"/>: the model hands back a direct file URL for a material, and this
    /// downloads it under the interactive import policy.
    ///
    /// One zero-redirect pinned-IP client: every resolved address is checked against
    /// <see cref="ImportModelGuard.IsBlockedAddress"/> and connected to by ADDRESS, so a non-public
    /// resolution is uniformly blocked. The byte read/size/cancel logic goes through the importer's pump.
    /// </summary>
    public sealed class HttpMaterialFetcher : IMaterialFetcher
    {
        /// <summary>TCP connect timeout per pumped address — what keeps a dead host bounded under the caller's token.</summary>
        private const int ConnectTimeoutSeconds = 20;

        /// <summary>
        /// One shared client for the process; its connect callback enforces the address policy on
        /// every connection.
        /// </summary>
        private static readonly HttpClient Public = Create(false);

        private readonly Action<string> _log;

        /// <param name="log">diagnostics sink; never given URLs or bodies</param>
        public HttpMaterialFetcher(Action<string> log = null) { _log = log ?? (_ => { }); }

        private static HttpClient Create(bool loopback)
        {
            // Redirects are off so a public URL cannot bounce the request to an address that was
            // never checked.
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                ConnectTimeout    = TimeSpan.FromSeconds(ConnectTimeoutSeconds),
                ConnectCallback   = PublicConnectAsync,
            };
            // Applied after the handler is configured; a direct connection keeps the
            // pinned-address callback in force.
            ImportModelGuard.ApplyDirectConnectionPolicy(handler); // connect to the resolved address directly

            // No client-wide timeout: the bounds are the connect timeout and the caller's cancellation token.
            return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        private static async ValueTask<System.IO.Stream> PublicConnectAsync(SocketsHttpConnectionContext ctx, CancellationToken ct)
        {
            string host = ctx.DnsEndPoint.Host;
            // A literal IP host skips DNS but still goes through the same block check below.
            IPAddress[] addrs = IPAddress.TryParse(host, out IPAddress literal)
                ? new[] { literal }
                : await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);

            // An empty resolution is refused like a blocked one, never retried.
            if (addrs == null || addrs.Length == 0) throw new BlockedException();
            // If any resolved address is blocked, the whole host is refused, even when the others
            // are public.
            foreach (IPAddress a in addrs)
                if (ImportModelGuard.IsBlockedAddress(a)) throw new BlockedException(); // all-or-nothing

            Exception last = null;
            foreach (IPAddress ip in addrs)
            {
                // The socket connects to the checked IP, not the hostname, so the request cannot
                // be re-resolved to a different address.
                var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(new IPEndPoint(ip, ctx.DnsEndPoint.Port), ct).ConfigureAwait(false);
                    // The stream owns the socket, so disposing the connection closes it.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (OperationCanceledException)
                {
                    socket.Dispose();
                    // Cancellation stops the loop at once instead of falling through to the next
                    // address.
                    throw;
                }
                catch (Exception ex)
                {
                    socket.Dispose();
                    last = ex; // try the next resolved address
                }
            }
            // The last connect error is rethrown; the IOException is the fallback only if no error
            // was recorded.
            throw last ?? new System.IO.IOException("could not connect");
        }

        /// <inheritdoc />
        public async Task<FetchStatus> FetchAsync(Uri uri, System.IO.Stream dst, long maxBytes, CancellationToken token)
        {
            // The URL is checked again here, independent of any earlier check by the caller.
            if (!MaterialApplyContract.IsAllowedFileUrl(uri?.OriginalString, out Uri parsed))
                return FetchStatus.Failed; // defensive

            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, parsed))
                using (HttpResponseMessage resp = await Public.SendAsync(
                           req, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        // Only the status code is logged, never the URL.
                        _log("material download HTTP " + (int)resp.StatusCode);
                        return FetchStatus.Failed;
                    }
                    // A declared length is an early reject; the pump still enforces maxBytes when
                    // the header is missing or understated.
                    if (resp.Content.Headers.ContentLength is long len && len > maxBytes)
                        return FetchStatus.TooLarge;

                    using (System.IO.Stream src = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                    {
                        // No progress hook.
                        ImportDownloadResult copy = await ImportDownloadPump.CopyAsync(src, dst,
                                progress: null, maxBytes: maxBytes, token: token).ConfigureAwait(false);
                        // Bytes already copied into dst are not cleaned up here on TooLarge.
                        return copy.TooLarge ? FetchStatus.TooLarge : FetchStatus.Ok;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation and connect timeouts both surface as Timeout.
                return FetchStatus.Timeout;
            }
            catch (Exception ex)
            {
                // Never the URL (no hostnames/credentials in diagnostics).
                _log("material download failed: " + ex.GetType().Name);
                // A blocked address arrives here as BlockedException and maps to Failed, like any
                // other error.
                return FetchStatus.Failed;
            }
        }

        private sealed class BlockedException : Exception
        {
            public BlockedException() : base("address not allowed") { }
        }
    }
}
