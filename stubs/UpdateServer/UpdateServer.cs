// Stand-in for the launcher's update server, which can't be had here. It builds a signed release
// from a game folder and an edition folder and serves it over HTTP on 127.0.0.1, with byte ranges.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Redux.Patch;

namespace Redux.Stubs
{
    public sealed class UpdateServer : IDisposable
    {
        /// <summary>Pieces copy from the game's files in blocks of this size.</summary>
        const int Block = 64;

        readonly HttpListener m_listener = new HttpListener();
        readonly Dictionary<string, byte[]> m_files;
        readonly TextWriter m_log;
        public readonly string Url;

        /// <summary>Serves <paramref name="files"/> (name to bytes) until disposed, a line per request to <paramref name="log"/>.</summary>
        public UpdateServer(int port, Dictionary<string, byte[]> files, TextWriter log)
        {
            m_files = files;
            m_log = TextWriter.Synchronized(log);
            Url = "http://127.0.0.1:" + port + "/";
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose() { m_listener.Close(); }

        void Listen()
        {
            try
            {
                for (;;)
                {
                    HttpListenerContext ctx = m_listener.GetContext();
                    ThreadPool.QueueUserWorkItem(delegate { Serve(ctx); });
                }
            }
            catch (Exception) { }   // closed
        }

        void Serve(HttpListenerContext ctx)
        {
            string name = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath.TrimStart('/'));
            string range = ctx.Request.Headers["Range"];
            m_log.WriteLine("GET /" + name + " range=" + (range ?? "-") + " ua=" + ctx.Request.UserAgent);
            HttpListenerResponse resp = ctx.Response;
            try
            {
                byte[] data;
                if (!m_files.TryGetValue(name, out data)) { resp.StatusCode = 404; return; }
                long from = 0, to = data.Length - 1;
                if (range != null && range.StartsWith("bytes="))
                {
                    string[] ends = range.Substring(6).Split('-');
                    // Only "bytes=FROM-" and "bytes=FROM-TO" are read here. A suffix range such as
                    // "bytes=-500", which HTTP reads as the last 500 bytes, throws in long.Parse,
                    // and the response is closed without the data.
                    from = long.Parse(ends[0]);
                    if (ends[1] != "") to = Math.Min(to, long.Parse(ends[1]));
                    if (from > to) { resp.StatusCode = 416; return; }
                    resp.StatusCode = 206;
                    resp.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
                }
                resp.ContentLength64 = to - from + 1;
                resp.OutputStream.Write(data, (int)from, (int)(to - from + 1));
            }
            catch (Exception e) { m_log.WriteLine("  failed: " + e.Message); }
            finally { try { resp.Close(); } catch (Exception) { } }
        }

        /// <summary>
        /// A release's files: manifest.json, its signature, the pieces, and the launcher when one is
        /// given. Every file of the edition is a target; identical targets share a piece.
        /// </summary>
        public static Dictionary<string, byte[]> BuildRelease(string game, string edition, string version, string keyXml,
            List<ReleaseNote> notes = null, string launcherExe = null, string launcherVersion = null)
        {
            var files = new Dictionary<string, byte[]>();
            var man = new Manifest { Format = 1, ReduxVersion = version };
            // Every block of every game file, by content, with where it stands.
            var gameFiles = Files(game);
            var blocks = new Dictionary<string, KeyValuePair<int, long>>();
            for (int g = 0; g < gameFiles.Count; g++)
            {
                byte[] b = File.ReadAllBytes(Path.Combine(game, gameFiles[g]));
                for (int at = 0; at < b.Length; at += Block)
                {
                    string key = Convert.ToBase64String(b, at, Math.Min(Block, b.Length - at));
                    if (!blocks.ContainsKey(key)) blocks[key] = new KeyValuePair<int, long>(g, at);
                }
            }
            var sourceIndex = new Dictionary<int, int>();
            foreach (string rel in Files(edition))
            {
                byte[] data = File.ReadAllBytes(Path.Combine(edition, rel));
                string sha = Hashing.Sha256(data);
                string piece = "pieces/" + sha;
                if (!files.ContainsKey(piece))
                {
                    var ops = new List<Op>();
                    var literal = new MemoryStream();
                    for (int at = 0; at < data.Length; at += Block)
                    {
                        int n = Math.Min(Block, data.Length - at);
                        KeyValuePair<int, long> hit;
                        if (blocks.TryGetValue(Convert.ToBase64String(data, at, n), out hit))
                        {
                            Literal(ops, literal);
                            int src;
                            if (!sourceIndex.TryGetValue(hit.Key, out src))
                            {
                                string path = Path.Combine(game, gameFiles[hit.Key]);
                                sourceIndex[hit.Key] = src = man.Sources.Count;
                                man.Sources.Add(new SourceFile { Path = gameFiles[hit.Key], Size = new FileInfo(path).Length, Sha256 = Hashing.Sha256File(path) });
                            }
                            var last = ops.LastOrDefault() as CopyOp;
                            if (last != null && last.Source == src && last.Offset + last.Length == hit.Value) last.Length += n;
                            else ops.Add(new CopyOp { Source = src, Offset = hit.Value, Length = n });
                        }
                        else literal.Write(data, at, n);
                    }
                    Literal(ops, literal);
                    files[piece] = WritePiece(ops);
                }
                man.Targets.Add(new TargetFile { Path = rel, Size = data.Length, Sha256 = sha, Piece = piece, PieceSize = files[piece].Length });
            }
            if (notes != null) man.Changelog = notes.Where(n => Manifest.CompareVersions(n.Version, version) <= 0).ToList();
            if (launcherExe != null)
            {
                byte[] exe = File.ReadAllBytes(launcherExe);
                man.LauncherVersion = launcherVersion;
                man.LauncherFile = "launcher/" + Path.GetFileName(launcherExe);
                man.LauncherSha256 = Hashing.Sha256(exe);
                files[man.LauncherFile] = exe;
            }
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(Manifest)).WriteObject(ms, man);
                files["manifest.json"] = ms.ToArray();
            }
            files["manifest.json.sig"] = Sign(files["manifest.json"], keyXml);
            return files;
        }

        /// <summary>Ends a run of bytes found in no game file as one op.</summary>
        static void Literal(List<Op> ops, MemoryStream literal)
        {
            if (literal.Length == 0) return;
            ops.Add(new DataOp { Data = literal.ToArray() });
            literal.SetLength(0);
        }

        /// <summary>The layout PieceFormat.Read reads.</summary>
        static byte[] WritePiece(List<Op> ops)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(PieceFormat.Magic);
                w.Write(ops.Count);
                foreach (Op op in ops)
                {
                    var c = op as CopyOp;
                    if (c != null) { w.Write(PieceFormat.CopyKind); w.Write(c.Source); w.Write(c.Offset); w.Write(c.Length); }
                    else { var d = (DataOp)op; w.Write(PieceFormat.DataKind); w.Write(d.Data.Length); w.Write(d.Data); }
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        public static byte[] Sign(byte[] data, string keyXml)
        {
            using (RSA rsa = RSA.Create())
            {
                // The key file starts with a comment saying what it is; the key itself follows.
                rsa.FromXmlString(keyXml.Substring(keyXml.IndexOf("<RSAKeyValue>", StringComparison.Ordinal)));
                return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>Every file below <paramref name="dir"/>, relative, with '/', in a fixed order.</summary>
        static List<string> Files(string dir)
        {
            string root = Path.GetFullPath(dir).TrimEnd('/') + "/";
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(root.Length).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// UpdateServer --game DIR --edition DIR --version V --port P [--notes FILE]
        /// [--launcher EXE --launcher-version V] [--key FILE]
        /// </summary>
        static int Main(string[] args)
        {
            var o = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) o[args[i].TrimStart('-')] = args[i + 1];
            string v;
            string key = File.ReadAllText(o.TryGetValue("key", out v) ? v : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dev-release-private.xml"));
            var notes = o.TryGetValue("notes", out v) ? ReleaseNotes.FromJson(File.ReadAllBytes(v)) : null;
            string exe = o.TryGetValue("launcher", out v) ? v : null;
            var files = BuildRelease(o["game"], o["edition"], o["version"], key, notes, exe, exe == null ? null : o["launcher-version"]);
            using (var server = new UpdateServer(int.Parse(o["port"]), files, Console.Out))
            {
                Console.WriteLine("Serving Redux " + o["version"] + " on " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
