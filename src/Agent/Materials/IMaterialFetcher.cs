using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoAIRender.Agent.Materials
{
    /// <summary>
    /// Downloads one material file.
    /// </summary>
    public interface IMaterialFetcher
    {
        /// <summary>
        /// Downloads <paramref name="uri"/> into <paramref name="dst"/>, stopping with
        /// <see cref="FetchStatus.TooLarge"/> once more than <paramref name="maxBytes"/> arrive.
        /// Cancellation of <paramref name="token"/> gives <see cref="FetchStatus.Timeout"/>.
        /// </summary>
        Task<FetchStatus> FetchAsync(Uri uri, Stream dst, long maxBytes, CancellationToken token);
    }
}
