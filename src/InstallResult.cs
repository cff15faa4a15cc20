using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Redux.Patch;

namespace Redux.Launcher
{
    /// Outcome of an update attempt. Error carries the message (including the signature-rejection
    /// text) out to the UI.
    public sealed class InstallResult
    {
        public bool Ok;
        public string Error;
        public int PiecesDownloaded;
        public string Version;
        public Manifest Manifest;
    }

    /// Thrown when a signed manifest's signature does not verify. Distinct type so the UI can show
    /// the explicit rejection line rather than a generic failure.
    public sealed class SignatureException : Exception
    {
        /// <summary>
        /// Shown as the exception message, so the UI can display it unchanged.
        /// </summary>
        public const string Text = "The update is not signed by the Redux team; it was rejected.";
        public SignatureException() : base(Text) { }
    }

    /// Installed version and file list, as persisted.
    [DataContract]
    public sealed class InstalledState
    {
        /// <summary>
        /// Explicit Order keeps the serialized member order fixed regardless of field declaration.
        /// </summary>
        [DataMember(Order = 0)] public string ReduxVersion;
        [DataMember(Order = 1)] public List<string> Files = new List<string>();
    }

    /// One cached file hash with the size and modification time it was taken at.
    [DataContract]
    public sealed class HashCacheEntry
    {
        [DataMember(Order = 0)] public string Path;
        [DataMember(Order = 1)] public long Size;
        /// <summary>
        /// A cached hash is meaningful only while the file's size and modification time still match
        /// these values.
        /// </summary>
        [DataMember(Order = 2)] public long MTime;
        [DataMember(Order = 3)] public string Sha256;
    }
}
