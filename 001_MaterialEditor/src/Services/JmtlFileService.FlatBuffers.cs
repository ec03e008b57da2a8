/*
 * Declares the BakeDecision record and a minimal reader for FlatBuffers-style data held in a byte
 * array. Fb reads scalars at absolute byte positions and resolves tables: the signed value stored
 * at a table's position is subtracted from that position to find its vtable, which ParseVT turns
 * into a VTbl of per-field offsets. In a VTbl, a zero offset means the field is absent. VT throws
 * on bad positions, while TryVT returns null, which lets callers probe uncertain positions.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using MaterialEditor.Models;

namespace MaterialEditor.Services;

public partial class JmtlFileService
{
    public readonly partial record struct BakeDecision(
        string Slot,
        string Field,
        ulong OldHash,
        ulong NewHash,
        string Reason,
        string TargetPath)
    {
        /// <summary>
        /// The members below the positional ones are optional init-only values with defaults: empty
        /// strings, Intent "unknown" and CandidateCount 0.
        /// </summary>
        public string OldPath { get; init; } = "";
        public string Action { get; init; } = "";
        public string VariantSuffix { get; init; } = "";
        public string Intent { get; init; } = "unknown";
        public int CandidateCount { get; init; }
    }

    // ---- Plain FlatBuffers primitives (no Google.FlatBuffers.Verify) ----
    internal class Fb(byte[] d)
    {
        public readonly byte[] Data = d;
        public int Len => Data.Length;
        public byte U8(int p) => Data[p];
        public int I32(int p) => BitConverter.ToInt32(Data, p);
        public uint U32(int p) => BitConverter.ToUInt32(Data, p);
        public ulong U64(int p) => BitConverter.ToUInt64(Data, p);
        public float F32(int p) => BitConverter.ToSingle(Data, p);
        /// <summary>
        /// Treats the unsigned 32-bit value at p as an offset from p itself; for example, the value
        /// 0x10 stored at p=0x20 gives 0x30.
        /// </summary>
        public int Follow(int p) => p + (int)U32(p);

        public VTbl VT(int tp)
        {
            if (tp < 0 || tp + 4 > Len)
                throw new InvalidDataException(
                    $"VT: table position 0x{tp:X} out of bounds (file length {Len})");
            // The vtable lies soffset bytes before the table, so a table at 0x40 with soffset 0x0C
            // has its vtable at 0x34; a negative soffset puts it after the table.
            int so = I32(tp); int vp = tp - so;
            if (vp < 0 || vp + 4 > Len)
                throw new InvalidDataException(
                    $"VT: vtable position 0x{vp:X} out of bounds (table at 0x{tp:X}, soffset {so})");
            return ParseVT(vp);
        }
        public VTbl? TryVT(int tp)
        {
            if (tp < 0 || tp + 4 > Len) return null;
            try {
                int so = I32(tp); int vp = tp - so;
                if (vp < 0 || vp + 4 > Len) return null;
                var v = ParseVT(vp);
                // Beyond the bounds checks, vtable sizes outside 4..500 and table sizes over 500
                // count as "not a table", and any read exception also yields null.
                if (v.VTSize < 4 || v.VTSize > 500 || v.TblSize > 500) return null;
                return v;
            } catch { return null; }
        }
        private VTbl ParseVT(int vp)
        {
            ushort vs = BitConverter.ToUInt16(Data, vp);
            ushort ts = BitConverter.ToUInt16(Data, vp + 2);
            if (vs < 4)
                throw new InvalidDataException($"ParseVT: vtable_size {vs} < 4 at 0x{vp:X}");
            // The header holds the vtable size and then the table size, both in bytes; each later
            // ushort is one field's offset, so vs=10 gives (10-4)/2 = 3 slots.
            int n = (vs - 4) / 2;
            if (vp + vs > Data.Length)
                throw new InvalidDataException(
                    $"ParseVT: vtable extends past EOF (vp=0x{vp:X}, vs={vs}, len={Data.Length})");
            ushort[] o = new ushort[n];
            for (int i = 0; i < n; i++) o[i] = BitConverter.ToUInt16(Data, vp + 4 + i * 2);
            return new VTbl(vs, ts, o);
        }
    }
    internal class VTbl(ushort vs, ushort ts, ushort[] o)
    {
        public readonly ushort VTSize = vs, TblSize = ts;
        public readonly ushort[] Offs = o;
        public int Count => Offs.Length;
        public readonly HashSet<int> KnownSlots = new();
        /// <summary>
        /// Every queried slot is recorded in KnownSlots, even absent or out-of-range ones;
        /// HasNoMark runs the same test without recording anything.
        /// </summary>
        public bool Has(int f) { KnownSlots.Add(f); return f >= 0 && f < Offs.Length && Offs[f] != 0; }
        public int Off(int f) => Offs[f];
        public bool HasNoMark(int f) => f >= 0 && f < Offs.Length && Offs[f] != 0;
    }

    private enum FT { U8, U16, Bool, F32, U64, ColorChild, UvChild, GlowChild, RgbaChild, SubTable }
}
