using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Redux.Launcher
{
    /// <summary>
    /// Downloads a release's pieces with a handful of workers, reporting combined progress.
    ///
    /// A piece larger than <see cref="ChunkSize"/> is fetched as several ranges of the same
    /// piece, each landing in its own slice of the output.
    /// </summary>
    public static class PieceDownloader
    {
        public const int Workers = 6;

        /// <summary>The largest number of bytes fetched in one request.</summary>
        public const int ChunkSize = 2 * 1024 * 1024;

        public const int Attempts = 4;

        /// <summary>Each wait is this times the attempt it follows.</summary>
        public static int RetryDelayMs = 1000;

        private class Chunk
        {
            public string Name;
            public byte[] Target;
            public long Offset;
            public int Count;
            public bool Whole;    // a piece that needs no ranging, so no extra round trips
        }

        /// <summary>
        /// Fetches every piece and returns each one's bytes, keyed the same as given.  Pieces
        /// larger than <see cref="ChunkSize"/> are downloaded in more than one range.  A failure
        /// of any part stops the rest and rethrows the first; <paramref name="progress"/> reports
        /// the bytes of the whole download fetched so far.
        /// </summary>
        public static Dictionary<string, byte[]> Download(IUpdateSource src,
            IList<KeyValuePair<string, long>> pieces, Action<long, long> progress)
        {
            var result = new Dictionary<string, byte[]>();
            // The biggest ranges are fetched first, so they cannot all end up at the tail
            // of the download behind the small ones on different workers.
            var chunks = new List<Chunk>();
            foreach (var p in pieces.OrderByDescending(p => p.Value))
            {
                // Sorting keeps duplicates adjacent only by size, so the check is by name; a
                // repeated name keeps the size of its first, larger entry.
                if (result.ContainsKey(p.Key))
                    continue;                                // the same piece named twice
                if (p.Value > int.MaxValue)
                    throw new InvalidDataException("piece too large: " + p.Key);
                var data = new byte[p.Value];
                result[p.Key] = data;
                if (p.Value <= ChunkSize)
                    chunks.Add(new Chunk { Name = p.Key, Target = data, Offset = 0, Count = (int)p.Value, Whole = true });
                else
                    for (long offset = 0; offset < p.Value; offset += ChunkSize)
                        chunks.Add(new Chunk
                        {
                            Name = p.Key, Target = data, Offset = offset,
                            Count = (int)Math.Min(ChunkSize, p.Value - offset),
                        });
            }
            // At least 1, so a call with no pieces, or only empty ones, still reports a total that
            // is safe to divide by.
            var total = Math.Max(1L, chunks.Sum(c => (long)c.Count));
            long done = 0;
            int next = -1;
            Exception failure = null;
            var gate = new object();
            // A worker's next piece.
            Action work = () =>
            {
                for (;;)
                {
                    // Starting next at -1 makes the first increment hand out index 0; each index
                    // goes to exactly one worker without a lock.
                    var i = Interlocked.Increment(ref next);
                    if (i >= chunks.Count || Volatile.Read(ref failure) != null)
                        return;
                    var c = chunks[i];
                    try
                    {
                        Fetch(src, c);
                    }
                    catch (Exception e)
                    {
                        // Only the first failure is kept; a later one from another worker is
                        // dropped. Other workers see it before taking their next chunk and stop,
                        // while ones mid-fetch finish that chunk first.
                        Interlocked.CompareExchange(ref failure, e, null);
                        return;
                    }
                    lock (gate)
                    {
                        // Progress is counted per finished chunk, so a piece of 5 MB reports 2, 2
                        // and 1 MB steps; it is raised under the lock, so calls never overlap.
                        done += c.Count;
                        if (progress != null)
                            progress(done, total);
                    }
                }
            };
            // No more threads than chunks; with no chunks none start and the result comes back at
            // once.
            var n = Math.Min(Workers, chunks.Count);
            var threads = new List<Thread>();
            for (var i = 0; i < n; i++)
            {
                // The loop variable is read when the name is built, before the next iteration, so
                // each thread gets its own number.
                var t = new Thread(() => work()) { IsBackground = true, Name = "download " + i };
                t.Start();
                threads.Add(t);
            }
            // Join waits for every worker, so the result is never returned while a fetch still
            // writes into it.
            foreach (var t in threads)
                t.Join();
            if (failure != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();  // keep the stack
            return result;
        }

        /// <summary>
        /// Gets a piece, with a few attempts for the failures that look like the
        /// connection's rather than the request's, a growing wait between them.
        /// </summary>
        static void Fetch(IUpdateSource src, Chunk c)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var data = c.Whole ? src.Get(c.Name)
                                       : src.GetRange(c.Name, c.Offset, c.Count);
                    // A short or long answer is treated as a failure, and retried only if
                    // Transient says so, which InvalidDataException never is.
                    if (data.Length != c.Count)
                        throw new InvalidDataException("size of " + c.Name);
                    // The offset fits an int because the piece length was checked against
                    // int.MaxValue when the chunks were built.
                    System.Buffer.BlockCopy(data, 0, c.Target, (int)c.Offset, c.Count);
                    return;
                }
                catch (Exception e)
                {
                    if (attempt >= Attempts || !Transient(e))
                        throw;
                }
                // The wait grows linearly with the attempt: with 1000 ms and four attempts the
                // sleeps are 1, 2 and 3 seconds before the last try, 6 seconds at most.
                Thread.Sleep(RetryDelayMs * attempt);
            }
        }

        /// <summary>A connection that reset or timed out may well work on the next try.</summary>
        static bool Transient(Exception e)
        {
            if (e is WebException we)
            {
                // The server's answer, or none at all
                return !(we.Response is HttpWebResponse hr) ||
                       (int)hr.StatusCode == 408 || (int)hr.StatusCode == 429 || (int)hr.StatusCode >= 500;
            }
            // IOException is the server's broken or vanished answer mid-stream (a timeout, a reset)
            return e is IOException && !(e is FileNotFoundException) && !(e is DirectoryNotFoundException);
        }
    }

    /// <summary>
    /// What a download tells the host in the User-Agent: the install's own random id and which
    /// Redux is installed, each checked against the expected shape before it is sent.
    /// </summary>
    public static class UsageInfo
    {
        static readonly System.Text.RegularExpressions.Regex IdPattern = new System.Text.RegularExpressions.Regex("^[0-9a-f]{32}$");
        static readonly System.Text.RegularExpressions.Regex VersionPattern = new System.Text.RegularExpressions.Regex("^[A-Za-z0-9.-]{1,40}$");

        /// <summary>A fresh install id, a random GUID as 32 lower-case hex digits.</summary>
        public static string NewId() { return System.Guid.NewGuid().ToString("N"); }

        /// <summary>True for an id produced by <see cref="NewId"/>.</summary>
        public static bool IsValidId(string id) { return id != null && IdPattern.IsMatch(id); }

        /// <summary>
        /// The header a download goes with; without a valid id it carries only the product name.
        /// </summary>
        public static string UserAgent(System.Version launcher, string installId, string reduxVersion, bool headless)
        {
            // Without a valid id, neither version nor headless mode is sent.
            if (!IsValidId(installId))
                return "InterplanetaryRedux-Launcher";
            // A version outside the pattern is replaced by "none" rather than sent, so it cannot
            // break the header's shape.
            var redux = reduxVersion != null && VersionPattern.IsMatch(reduxVersion) ? reduxVersion : "none";
            return "InterplanetaryRedux-Launcher/" + launcher.ToString(3) +
                   " (id=" + installId + "; redux=" + redux + (headless ? "; headless" : "") + ")";
        }
    }
}
