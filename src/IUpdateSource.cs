using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace Redux.Launcher
{
    /// <summary>Where the updater gets release pieces from.</summary>
    public interface IUpdateSource
    {
        /// <summary>A piece's bytes.</summary>
        byte[] Get(string name);

        /// <summary>
        /// One byte range of a piece.  The downloader fetches a piece too large for one
        /// request this way.
        /// </summary>
        byte[] GetRange(string name, long offset, int count);
    }
}
