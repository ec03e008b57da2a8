using Google.FlatBuffers;
using MaterialEditor.CharacterMetaDataTable;
using MaterialEditor.CharacterMetaDataTable.MaterialColorSetDataT;
using MaterialEditor.Models;

namespace MaterialEditor.Services;

/// <summary>
/// JMTL (Material Library) FlatBuffers parser/generator.
/// </summary>
public class JmtlFileService
{
    // --- Bounded FlatBuffer accessor ---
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
        /// The offset is relative to its own position, not to the buffer start.
        /// </summary>
        public int Follow(int p) => p + (int)U32(p);
        public VTbl VT(int tp)
        {
            if (tp < 0 || tp + 4 > Len) throw new InvalidDataException($"VT: table position 0x{tp:X} out of bounds (file length {Len})");
            // The vtable sits at the table position minus the signed offset stored there, so a
            // negative offset places it after the table.
            var soff = I32(tp); var vp = tp - soff;
            if (vp < 0 || vp + 4 > Len) throw new InvalidDataException($"VT: vtable position 0x{vp:X} out of bounds (table at 0x{tp:X}, soffset {soff})");
            return ParseVT(vp);
        }
        public VTbl? TryVT(int tp)
        {
            if (tp < 0 || tp + 4 > Len) return null;
            // This probes without throwing, and rejects sizes over 500 as implausible for a real
            // table.
            try { var soff = I32(tp); var vp = tp - soff; if (vp < 0 || vp + 4 > Len) return null; var vt = ParseVT(vp); if (vt.VTSize < 4 || vt.VTSize > 500 || vt.TblSize > 500) return null; return vt; }
            catch { return null; }
        }
        private VTbl ParseVT(int vp)
        {
            var vs = BitConverter.ToUInt16(Data, vp); var ts = BitConverter.ToUInt16(Data, vp+2);
            if (vs < 4) throw new InvalidDataException($"ParseVT: vtable_size {vs} < 4 at 0x{vp:X}");
            // Each field slot takes two bytes after the four-byte header, so a vtable size of 12
            // gives four slots.
            var n = (vs-4)/2;
            if (vp + vs > Data.Length) throw new InvalidDataException($"ParseVT: vtable extends past EOF (vp=0x{vp:X}, vs={vs}, len={Data.Length})");
            var o = new ushort[n]; for (int i=0;i<n;i++) o[i]=BitConverter.ToUInt16(Data, vp+4+i*2); return new VTbl(vs,ts,o);
        }
    }
    // --- Safe, bounded VTable that records queried fields ---
    internal class VTbl(ushort vs, ushort ts, ushort[] o)
    {
        public readonly ushort VTSize=vs, TblSize=ts; public readonly ushort[] Offs=o;
        public int Count => Offs.Length;
        /// <summary>Known field indices recorded via Has() — used to derive known slots from schema instead of a magic number.</summary>
        public readonly HashSet<int> KnownSlots = new();
        /// <summary>
        /// Every queried index is recorded, even one that is out of range or absent, so KnownSlots
        /// reflects the schema rather than this file.
        /// </summary>
        public bool Has(int f) { KnownSlots.Add(f); return f>=0&&f<Offs.Length&&Offs[f]!=0; }
        /// <summary>
        /// There is no bounds check here, so call this only after Has or HasNoMark returned true.
        /// </summary>
        public int Off(int f) => Offs[f];
        /// <summary>Has field presence without recording it as a general slot — used for identity checks (type/hash) discovered outside the main schema loop.</summary>
        public bool HasNoMark(int f) => f>=0 && f<Offs.Length && Offs[f]!=0;
    }

    public readonly record struct BakeDecision(string Slot, string Field, ulong OldHash, ulong NewHash, string Reason, string TargetPath)
    {
        public string OldPath { get; init; } = "";
        public string Action { get; init; } = "";
        public string VariantSuffix { get; init; } = "";
        public string Intent { get; init; } = "unknown";
        public int CandidateCount { get; init; } = 0;
    }

    // --- Field type schema ---
    private enum FT { U8, U16, Bool, F32, U64, ColorChild, UvChild, GlowChild, RgbaChild, SubTable }
}
