using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Redux.Patch
{
    /// <summary>SHA-256 as lower-case hex, the form the manifest carries.</summary>
    public static class Hashing
    {
        /// <summary>
        /// The manifest stores SHA-256 values in this hex form, so they can be compared as plain
        /// strings.
        /// </summary>
        public static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }

        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return Hex(sha.ComputeHash(fs));
        }

        private static string Hex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            // "x2" gives two lower-case hex digits per byte, so a 32-byte hash becomes 64
            // characters.
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
