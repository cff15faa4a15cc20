using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Redux.Patch
{
    /// <summary>
    /// A release as the update server describes it in manifest.json: the files of the Redux
    /// edition, the game files their pieces copy from, the launcher offered with it and the
    /// release notes.
    /// </summary>
    [DataContract]
    public sealed class Manifest
    {
        /// <summary>The layout of this file and of the pieces; the launcher understands 1.</summary>
        [DataMember(Order = 0)] public int Format;
        [DataMember(Order = 1)] public string ReduxVersion;
        [DataMember(Order = 2)] public string LauncherVersion;
        [DataMember(Order = 3)] public string LauncherFile;
        [DataMember(Order = 4)] public string LauncherSha256;
        [DataMember(Order = 5)] public List<SourceFile> Sources = new List<SourceFile>();
        [DataMember(Order = 6)] public List<TargetFile> Targets = new List<TargetFile>();
        /// <summary>Newest first.</summary>
        [DataMember(Order = 7)] public List<ReleaseNote> Changelog;

        public static Manifest FromBytes(byte[] data)
        {
            using (var ms = new MemoryStream(data))
                return (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(ms);
        }

        /// <summary>
        /// Orders dotted versions part by part as numbers, so "1.10.0" comes after "1.9.2"; a
        /// missing part counts as 0, and a part that is not a number is compared as text.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            string[] x = (a ?? "").Split('.'), y = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                string p = i < x.Length ? x[i] : "0", q = i < y.Length ? y[i] : "0";
                long m, n;
                int c = long.TryParse(p, out m) && long.TryParse(q, out n)
                    ? m.CompareTo(n) : string.CompareOrdinal(p, q);
                if (c != 0) return Math.Sign(c);
            }
            return 0;
        }

        /// <summary>True when <paramref name="version"/> is a later release than <paramref name="seen"/>.</summary>
        public static bool IsNewer(string seen, string version)
        {
            return CompareVersions(version, seen) > 0;
        }
    }

    /// <summary>A file of the Redux edition, built from one piece.</summary>
    [DataContract]
    public sealed class TargetFile
    {
        /// <summary>Relative to the Redux folder, with '/' or '\'.</summary>
        [DataMember(Order = 0)] public string Path;
        [DataMember(Order = 1)] public long Size;
        [DataMember(Order = 2)] public string Sha256;
        /// <summary>The piece's name on the update server; identical targets may share one.</summary>
        [DataMember(Order = 3)] public string Piece;
        [DataMember(Order = 4)] public long PieceSize;
    }

    /// <summary>A file of the player's game that pieces copy from.</summary>
    [DataContract]
    public sealed class SourceFile
    {
        /// <summary>Relative to the game folder.</summary>
        [DataMember(Order = 0)] public string Path;
        [DataMember(Order = 1)] public long Size;
        [DataMember(Order = 2)] public string Sha256;
    }

    [DataContract]
    public sealed class ReleaseNote
    {
        [DataMember(Order = 0)] public string Version;
        /// <summary>"yyyy-MM-dd".</summary>
        [DataMember(Order = 1)] public string Date;
        [DataMember(Order = 2)] public List<string> Items = new List<string>();
    }

    /// <summary>A list of release notes as JSON, the form of the launcher's notes cache.</summary>
    public static class ReleaseNotes
    {
        public static List<ReleaseNote> FromJson(byte[] json)
        {
            using (var ms = new MemoryStream(json))
                return (List<ReleaseNote>)new DataContractJsonSerializer(typeof(List<ReleaseNote>)).ReadObject(ms);
        }

        public static byte[] ToJson(List<ReleaseNote> notes)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(List<ReleaseNote>)).WriteObject(ms, notes);
                return ms.ToArray();
            }
        }
    }
}
