using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The byte copy shared by the model import and the material fetcher: counts what arrives and
    /// stops as soon as more than the limit has arrived, whatever the server declared.
    /// </summary>
    internal static class ImportDownloadPump
    {
        private const int ChunkBytes = 81920;

        /// <summary>
        /// Copies <paramref name="src"/> into <paramref name="dst"/>. The first bytes go into
        /// <paramref name="head"/> when one is given; <paramref name="progress"/> gets the running
        /// total after each chunk. A chunk that would take the total past
        /// <paramref name="maxBytes"/> is not written and the result is TooLarge.
        /// </summary>
        internal static async Task<ImportDownloadResult> CopyAsync(Stream src, Stream dst, byte[] head = null,
            long maxBytes = long.MaxValue, CancellationToken token = default, IProgress<long> progress = null)
        {
            var result = new ImportDownloadResult();
            var buffer = new byte[ChunkBytes];
            while (true)
            {
                int n = await src.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                if (n <= 0) break;
                if (result.Total + n > maxBytes)
                {
                    result.TooLarge = true;
                    return result;
                }
                if (head != null && result.HeadLen < head.Length)
                {
                    int take = Math.Min(n, head.Length - result.HeadLen);
                    Array.Copy(buffer, 0, head, result.HeadLen, take);
                    result.HeadLen += take;
                }
                await dst.WriteAsync(buffer, 0, n, token).ConfigureAwait(false);
                result.Total += n;
                progress?.Report(result.Total);
            }
            return result;
        }
    }
}
