/*
 * Provides two reversible byte transforms keyed by an address, plus a heuristic that picks between
 * them. ProcessA chains XOR from byte to byte. ProcessB runs a keyed state machine whose steps sit
 * as delegates in the static pool _wp; it replays them in the orders held by _wi, once per call,
 * and by _ws, once per byte. The static constructor fills that pool and both routes once per
 * process. EvaluateMode decodes sample entries both ways and lets Score's printable-byte count
 * vote for the transform that fits the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SdbLib
{
    internal static class StringTransform
    {
        /// <summary>
        /// Each pool entry mutates a per-call Wc in place and returns nothing, so the order given
        /// by a route is the only link between steps.
        /// </summary>
        private delegate void Wf(Wc w);

        private static readonly Wf[] _wp;
        private static readonly int[] _wi;
        private static readonly int[] _ws;
        private static readonly ulong[] _ks;
        private static readonly int[] _ki;
        private static readonly byte _xm;

        private const int PoolSize = 64;
        private const int RealInitCount = 11;
        private const int RealStepCount = 10;
        private const int InitDecoyCount = 10;
        private const int StepDecoyCount = 6;

        /// <summary>
        /// Working state for one ProcessB call. s and ps carry the running value, ra and rb derive
        /// from a, and kt holds four key words. _x0 to _x3 and _xb are written only by init_decoys
        /// entries, and no real step reads them.
        /// </summary>
        private sealed class Wc
        {
            public ulong s, ps;
            public byte ra, rb;
            public uint a;
            public byte[] src, dst;
            public int pos;
            public ulong _x0, _x1, _x2, _x3;
            public byte _xb;
            public ulong[] kt = new ulong[4];
        }

        static StringTransform()
        {
            // The seed changes where steps land in the pool and where init_decoys entries enter
            // the routes. ProcessB output stays the same, because real steps keep their order and
            // never read the _x fields.
            var rng = new Random(Environment.TickCount ^ (int)DateTime.UtcNow.Ticks);

            _xm = 0xCD;
            // _ki permutes which _ks word feeds each kt slot: kt[0] takes _ks[2], kt[1] takes
            // _ks[0], and so on.
            _ki = new[] { 2, 0, 3, 1 };
            _ks = new ulong[4];
            { uint _hi = 0x00000000u, _lo = 0x00000000u; _ks[0] = ((ulong)_hi << 32) | _lo; }
            { uint _hi = 0x00000000u, _lo = 0x00000000u; _ks[1] = ((ulong)_hi << 32) | _lo; }
            { uint _hi = 0x00000000u, _lo = 0x00000000u; _ks[2] = ((ulong)_hi << 32) | _lo; }
            { uint _hi = 0x00000000u, _lo = 0x00000000u; _ks[3] = ((ulong)_hi << 32) | _lo; }

            var real_init = new Wf[RealInitCount];

            real_init[0] = (w) => { w.kt[0] = 14126498726092505326UL ^ _ks[_ki[0]]; };
            real_init[1] = (w) => { w.kt[1] = 9831115777962308588UL ^ _ks[_ki[1]]; };
            real_init[2] = (w) => { w.kt[2] = 11381116760340407249UL ^ _ks[_ki[2]]; };
            real_init[3] = (w) => { w.kt[3] = 13532298394192286516UL ^ _ks[_ki[3]]; };
            // XOR with 0xFFFFFFE1 masked to 63 flips bits 0 and 5 of a's low six bits, so a = 0
            // gives ra = 33. ra is the rotate count in real_init[9].
            real_init[4] = (w) => { w.ra = (byte)((w.a ^ 0xFFFFFFE1u) & 63); };
            // Reads a's low byte as signed, multiplies by -21 and keeps the low byte. For example,
            // a = 1 gives -21, stored as 0xEB, and a = 0x80 is -128, times -21 is 2688 = 0xA80,
            // giving 0x80.
            real_init[5] = (w) => { w.rb = (byte)(unchecked((sbyte)(byte)(w.a & 0xFF) * -21)); };
            // The ulong product wraps modulo 2^64 in the default unchecked context.
            real_init[6] = (w) => { w.s = w.kt[0] * w.a; };
            real_init[7] = (w) => { w.s ^= w.kt[1]; };
            real_init[8] = (w) => { w.s = w.s - w.kt[2]; };
            real_init[9] = (w) => { w.s = Rl(w.s, w.ra); };
            // ps seeds the per-byte chain that real_step[0] starts from.
            real_init[10] = (w) => { w.ps = w.s; };

            var real_step = new Wf[RealStepCount];

            // Steps 0 to 4 advance the chain: ps(pos) = Rl(ps(pos-1) + pos + kt[3] + a, 17), with
            // pos counting from 0. The keystream therefore depends on address and position only,
            // never on the input bytes.
            real_step[0] = (w) => { w.s = w.ps + (ulong)w.pos; };
            real_step[1] = (w) => { w.s = w.s + w.kt[3]; };
            real_step[2] = (w) => { w.s = w.s + w.a; };
            real_step[3] = (w) => { w.s = Rl(w.s, 17); };
            real_step[4] = (w) => { w.ps = w.s; };
            // The output byte is the low byte of (ps >> 23) ^ ps ^ rb, XORed with the input byte.
            // Because the keystream ignores src, running ProcessB on its own output restores the
            // input.
            real_step[5] = (w) => { w.s >>= 23; };
            real_step[6] = (w) => { w.s ^= w.src[w.pos]; };
            real_step[7] = (w) => { w.s ^= w.ps; };
            real_step[8] = (w) => { w.s ^= w.rb; };
            // pos advances only here, so each byte needs exactly one run of the step route, which
            // contains every real step once.
            real_step[9] = (w) => { w.dst[w.pos] = (byte)w.s; w.pos++; };

            // These entries touch only the _x fields and rb or s never. They fill the pool slots
            // not taken by real steps and are mixed into both routes.
            var init_decoys = new Wf[]
            {
                (w) => { w._x0 = Rl(w._x0, 13); },
                (w) => { w._x1 ^= w._x2; },
                (w) => { w._x2 = w._x2 + 7640891576956012808UL; },
                (w) => { w._xb = (byte)(w._x0 >> 40); },
                (w) => { w._x0 = w._x1 * 6364136223846793005UL; },
                (w) => { w._x2 = ~w._x0 ^ w._x1; },
                (w) => { w._x3 = Rl(w._x3 ^ w._x0, 31); },
                (w) => { w._x1 = w._x1 - 7046029254386353131UL; },
                (w) => { w._x0 ^= w._x0 >> 33; },
                (w) => { w._x2 = w._x2 * 18397679294719823053UL; },
                (w) => { w._xb ^= (byte)(w._x1 >> 56); },
                (w) => { w._x3 = w._x3 + w._x2; },
                (w) => { w._x0 = Rl(w._x0, 27) ^ w._x3; },
                (w) => { w._x1 ^= w._x1 >> 29; },
                (w) => { w._x2 = w._x2 * 14181476777654086739UL; },
                (w) => { w._x3 ^= (w._x0 << 5) | (w._x0 >> 59); },
                (w) => { w._xb = (byte)(w._xb + (byte)(w._x2 & 0xFF)); },
                (w) => { w._x0 = w._x2 ^ (w._x2 >> 17); },
                (w) => { w._x1 = Rl(w._x1, 45); },
                (w) => { w._x3 = w._x3 - w._x1; },
                (w) => { w._x0 ^= 5871781006564002452UL; },
                (w) => { w._x2 = Rl(w._x2 + w._x3, 23); },
                (w) => { w._xb = (byte)(w._x3 >> 48); },
                (w) => { w._x1 = w._x0 + Rl(w._x1, 37); },
                (w) => { w._x3 ^= w._x2 >> 11; },
                (w) => { w._x0 = w._x0 * 11507291218515648293UL; },
                (w) => { w._x2 ^= Rl(w._x3, 19); },
                (w) => { w._x1 = w._x1 + 2685821657736338717UL; },
                (w) => { w._xb = (byte)(w._xb ^ (byte)(w._x0 >> 32)); },
                (w) => { w._x3 = Rl(w._x0 ^ w._x1, 41); },
                (w) => { w._x0 = w._x2 - w._x3; },
                (w) => { w._x1 = w._x3 ^ (w._x3 << 7); },
                (w) => { w._x2 = w._x0 * 13787848793156543929UL; },
                (w) => { w._x3 ^= Rl(w._x1, 53); },
                (w) => { w._xb = (byte)(w._xb + 0x9D); },
                (w) => { w._x0 = Rl(w._x0, 29) + w._x2; },
                (w) => { w._x1 = w._x1 ^ 10723151780598845931UL; },
                (w) => { w._x3 = w._x3 + Rl(w._x2, 7); },
                (w) => { w._x2 = w._x0 ^ Rl(w._x1, 11); },
                (w) => { w._x0 = w._x3 * 15485907386658061715UL; },
                (w) => { w._x1 = Rl(w._x0 + w._x2, 33); },
                (w) => { w._x3 ^= w._x1 << 3; },
                (w) => { w._xb ^= (byte)(w._x2 >> 24); },
            };

            _wp = new Wf[PoolSize];

            // A Fisher–Yates shuffle gives every delegate its own random slot among the 64.
            var idxs = Enumerable.Range(0, PoolSize).ToArray();

            for (int i = idxs.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int t = idxs[i]; idxs[i] = idxs[j]; idxs[j] = t;
            }

            int ci = 0;

            // ri records where each real_init step landed, in step order, so BuildRoute can replay
            // the steps in sequence.
            var ri = new int[RealInitCount];

            for (int k = 0; k < RealInitCount; k++)
            {
                ri[k] = idxs[ci];
                _wp[idxs[ci]] = real_init[k];
                ci++;
            }

            var rsi = new int[RealStepCount];

            for (int k = 0; k < RealStepCount; k++)
            {
                rsi[k] = idxs[ci];
                _wp[idxs[ci]] = real_step[k];
                ci++;
            }

            var idi = new int[init_decoys.Length];

            // The ci < PoolSize guard keeps decoy placement inside the pool. After 11 + 10 real
            // steps, 43 of the 64 slots remain.
            for (int k = 0; k < init_decoys.Length && ci < PoolSize; k++)
            {
                idi[k] = idxs[ci];
                _wp[idxs[ci]] = init_decoys[k];
                ci++;
            }

            while (ci < PoolSize)
            {
                _wp[idxs[ci]] = init_decoys[rng.Next(init_decoys.Length)];
                ci++;
            }

            // _wi ends up with 11 real plus 10 decoy entries (21), and _ws with 10 plus 6 (16),
            // run once for every byte.
            _wi = BuildRoute(ri, idi, init_decoys.Length, rng, InitDecoyCount);
            _ws = BuildRoute(rsi, idi, init_decoys.Length, rng, StepDecoyCount);
        }

        /// <summary>
        /// Copies realPos in order and inserts numDecoys randomly picked decoy slots at random
        /// positions, including either end. Real steps therefore keep their relative order, and a
        /// decoy slot may appear more than once.
        /// </summary>
        private static int[] BuildRoute(int[] realPos, int[] decoyPos, int decoyCount, Random rng, int numDecoys)
        {
            var list = new List<int>(realPos);
            
            for (int i = 0; i < numDecoys; i++)
            {
                int dIdx = decoyPos[rng.Next(Math.Min(decoyCount, decoyPos.Length))];
                int pos = rng.Next(list.Count + 1);
                list.Insert(pos, dIdx);
            }
            
            return list.ToArray();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong Rl(ulong v, int n) { n &= 63; return (v << n) | (v >> (PoolSize - n)); }

        /// <summary>
        /// Chained XOR: xorState starts as addr's low byte XOR _xm, then becomes the previous
        /// ciphertext byte in both directions, so decoding inverts encoding. For example, addr 0x12
        /// gives 0x12 ^ 0xCD = 0xDF, and plaintext 0x41 encodes to 0x9E, which seeds the next byte.
        /// Empty input yields an empty array.
        /// </summary>
        internal static byte[] ProcessA(byte[] src, int addr, bool encode)
        {
            byte xorState = (byte)((addr & 0xFF) ^ _xm);
            byte[] dst = new byte[src.Length];
            
            if (encode)
            {
                for (int i = 0; i < src.Length; i++)
                { dst[i] = (byte)(src[i] ^ xorState); xorState = dst[i]; }
            }
            else
            {
                for (int i = 0; i < src.Length; i++)
                { dst[i] = (byte)(src[i] ^ xorState); xorState = src[i]; }
            }
            return dst;
        }

        internal static byte[] ProcessB(byte[] src, uint addr)
        {
            // A fresh Wc per call keeps calls independent, because the shared pool and routes are
            // only read here. The _x seeds feed only init_decoys entries.
            var w = new Wc
            {
                a = addr, src = src, dst = new byte[src.Length], pos = 0,
                _x0 = addr * 1099511628211UL, _x1 = ~(ulong)addr,
                _x2 = Rl(addr, 17), _x3 = addr ^ 0xDEADBEEF, _xb = (byte)(addr >> 8),
            };

            for (int i = 0; i < _wi.Length; i++) _wp[_wi[i]](w);

            for (int pos = 0; pos < src.Length; pos++)
                for (int k = 0; k < _ws.Length; k++) _wp[_ws[k]](w);
            return w.dst;
        }

        /// <summary>
        /// Returns true to select ProcessB and false for ProcessA. A hint containing "2K26" in any
        /// case returns true at once. Otherwise up to the first 10 entries are decoded both ways,
        /// and each votes for the transform whose output Score rates higher. Ties vote for neither,
        /// and ProcessB needs strictly more votes, so no usable entries means false.
        /// </summary>
        internal static bool EvaluateMode(byte[] fileBytes, List<(uint offset, uint length, uint tag)> entries, string hint)
        {
            if (!string.IsNullOrEmpty(hint) && hint.IndexOf("2K26", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            int sampleCount = Math.Min(entries.Count, 10);
            int scoreA = 0;
            int scoreB = 0;

            for (int i = 0; i < sampleCount; i++)
            {
                var (offset, length, _) = entries[i];
                // Zero-length entries and entries running past the end of the file are skipped and
                // cast no vote.
                if (length == 0 || offset + length > (uint)fileBytes.Length) continue;

                byte[] chunk = new byte[length];
                Array.Copy(fileBytes, offset, chunk, 0, length);

                // Both transforms are keyed by the entry's file offset: ProcessA gets it as int in
                // decode direction, and ProcessB as uint.
                int localA = Score(ProcessA(chunk, (int)offset, false));
                int localB = Score(ProcessB(chunk, offset));

                if (localA > localB) scoreA++;
                else if (localB > localA) scoreB++;
            }

            return scoreB > scoreA;
        }

        /// <summary>
        /// Counts bytes that look like text: ASCII 32 to 126 plus tab, LF and CR, and also 128 to
        /// 247. For example, bytes 'H', 'i', 0 score 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int Score(byte[] data)
        {
            int printable = 0;
            
            for (int i = 0; i < data.Length; i++)
            {
                byte c = data[i];
                
                if ((c >= 32 && c <= 126) || c == 10 || c == 13 || c == 9)
                { printable++; continue; }
                
                if (c >= 128 && c <= 247) printable++;
            }
            
            return printable;
        }
    }
}
