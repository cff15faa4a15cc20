using System;
using System.Collections.Generic;
using System.IO;

namespace Redux.Patch
{
    /// <summary>One step of rebuilding a file from a piece.</summary>
    public abstract class Op { }

    /// <summary>Copies a range of one of the game's files (an index into Manifest.Sources).</summary>
    public sealed class CopyOp : Op
    {
        public int Source;
        public long Offset;
        public long Length;
    }

    /// <summary>Writes bytes carried in the piece itself.</summary>
    public sealed class DataOp : Op
    {
        public byte[] Data;
    }

    /// <summary>
    /// A piece's layout, little-endian: the magic "RDXP", the number of ops (int32), then each op
    /// as a kind byte, 1 for a copy (source int32, offset int64, length int64) or 2 for literal
    /// bytes (length int32, then the bytes).
    /// </summary>
    public static class PieceFormat
    {
        public const uint Magic = 0x50584452; // "RDXP"
        public const byte CopyKind = 1, DataKind = 2;

        /// <summary>A damaged or truncated piece throws InvalidDataException.</summary>
        public static IList<Op> Read(Stream input)
        {
            var ops = new List<Op>();
            var r = new BinaryReader(input);
            try
            {
                if (r.ReadUInt32() != Magic) throw new InvalidDataException("not a piece");
                int count = r.ReadInt32();
                if (count < 0) throw new InvalidDataException("bad op count");
                for (int i = 0; i < count; i++)
                {
                    byte kind = r.ReadByte();
                    if (kind == CopyKind)
                    {
                        var c = new CopyOp { Source = r.ReadInt32(), Offset = r.ReadInt64(), Length = r.ReadInt64() };
                        if (c.Offset < 0 || c.Length < 0) throw new InvalidDataException("bad copy range");
                        ops.Add(c);
                    }
                    else if (kind == DataKind)
                    {
                        int n = r.ReadInt32();
                        if (n < 0 || n > input.Length - input.Position) throw new InvalidDataException("piece is truncated");
                        ops.Add(new DataOp { Data = r.ReadBytes(n) });
                    }
                    else throw new InvalidDataException("unknown op " + kind);
                }
            }
            catch (EndOfStreamException) { throw new InvalidDataException("piece is truncated"); }
            return ops;
        }

        /// <summary>Writes the ops in order: ranges of the game's files and literal bytes.</summary>
        public static void Apply(IList<Op> ops, IList<string> sourcePaths, Stream output)
        {
            var open = new Dictionary<int, FileStream>();
            var buf = new byte[1 << 16];
            try
            {
                foreach (Op op in ops)
                {
                    var d = op as DataOp;
                    if (d != null) { output.Write(d.Data, 0, d.Data.Length); continue; }
                    var c = (CopyOp)op;
                    FileStream fs;
                    if (!open.TryGetValue(c.Source, out fs))
                        open[c.Source] = fs = File.OpenRead(sourcePaths[c.Source]);
                    fs.Position = c.Offset;
                    for (long left = c.Length; left > 0;)
                    {
                        int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                        if (n <= 0) throw new InvalidDataException("piece copies past the end of " + sourcePaths[c.Source]);
                        output.Write(buf, 0, n);
                        left -= n;
                    }
                }
            }
            finally
            {
                foreach (FileStream fs in open.Values) fs.Dispose();
            }
        }
    }
}
