using SdbLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;


namespace SDBEditor.Handlers
{
    public class ProgressEventArgs : EventArgs
    {
        public int ProgressPercentage { get; }
        public string StatusMessage { get; }

        public ProgressEventArgs(int pct, string msg)
        {
            // Out-of-range values are clamped, so 150 reports as 100 and -5 as 0; a null message
            // becomes an empty string.
            ProgressPercentage = Math.Max(0, Math.Min(100, pct));
            StatusMessage = msg ?? string.Empty;
        }
    }

    internal static class StringTransform
    {
        private delegate void Wf(Wc w);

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

        // _xm: XOR mask seed used by ProcessA.
        static readonly byte _xm;

        const int PoolSize = 64;

        static readonly int[] _ki = { 2, 0, 3, 1 };

        static readonly ulong[] _ks = new ulong[]
        {
            0x0000000000000000UL,
            0x0000000000000000UL,
            0x0000000000000000UL,
            0x0000000000000000UL,
        };

        static readonly int[] _wi;
        static readonly int[] _ws;
        static readonly StringTransform.Wf[] _wp;

        // ── Route building ──────────────────────────────────────────────────────

        // Builds an execution route: the real step positions in their order, with
        // numDecoys decoy positions inserted at random points.
        //
        // realPos    : pool positions of the real steps, in execution order.
        // decoyPos   : pool positions of the decoy steps.
        // decoyCount : number of decoy positions to choose from.
        // rng        : random source for choosing and inserting decoys.
        // numDecoys  : number of decoy entries to inject.
        // Returns    : the route as indices into _wp.
        static int[] BuildRoute(int[] realPos, int[] decoyPos, int decoyCount, Random rng, int numDecoys)
        {
            // Decoys are only inserted, never swapped, so the real steps keep their relative order
            // however many decoys land between them.
            var list = new List<int>(realPos);
            for (int i = 0; i < numDecoys; i++)
            {
                // Only the first min(decoyCount, decoyPos.Length) decoy positions can be picked,
                // and the same decoy may be picked more than once.
                int d = decoyPos[rng.Next(Math.Min(decoyCount, decoyPos.Length))];
                int ins = rng.Next(list.Count + 1);
                list.Insert(ins, d);
            }
            // The length is realPos.Length + numDecoys: 11 + 10 = 21 for the init route and 10 + 6
            // = 16 for the loop route.
            return list.ToArray();
        }

        // Const counts — used for route sizing and pool fill
        const int RealInitCount = 11;  // Initialization step count
        const int RealStepCount = 10;  // Main loop step count
        const int InitDecoyCount = 10;  // Initialization decoy count
        const int StepDecoyCount = 6;   // Loop decoy count

        static StringTransform()
        {
            // The seed changes per process, so pool layout and routes differ between runs. Decoded
            // output does not change, because decoys only touch the _x fields and _xb.
            var seed = Environment.TickCount ^ (int)DateTime.UtcNow.Ticks;
            var rng = new Random(seed);
            _xm = 0xCD;

            // ── Initialization steps (11 total) ──────────────────────────────────
            var initSteps = new StringTransform.Wf[]
            {
            // kt[0..3] = constant ^ _ks[_ki[i]] — masked combined XOR key
            w => w.kt[0] = 14126498726092505326UL ^ _ks[_ki[0]],
            w => w.kt[1] = 9831115777962308588UL ^ _ks[_ki[1]],
            w => w.kt[2] = 11381116760340407249UL ^ _ks[_ki[2]],
            w => w.kt[3] = 13532298394192286516UL ^ _ks[_ki[3]],
            // ra = rotation = (a ^ 0xFFFFFFE1) & 63
            w => w.ra = (byte)((w.a ^ 0xFFFFFFE1u) & (PoolSize - 1)),
            // rb = stream = (byte)(a) * 0xEB  — low byte for stream only
            w => w.rb = unchecked((byte)((sbyte)(byte)(w.a & 0xFF) * 0x_EB)),
            // s = StepA.k(a) = kt[0] * a — 64-bit multiply
            w => w.s = w.kt[0] * w.a,
            // s = StepB.k(s) = s ^ kt[1] — XOR with 64-bit key
            w => w.s ^= w.kt[1],
            // s = StepC.k(a) = s - kt[2] — 64-bit subtract
            w => w.s = w.s - w.kt[2],
            // s = StepD.k(ra) = Rotl(s, ra) — 64-bit rotate
            w => w.s = Rl(w.s, w.ra),
            w => w.ps = w.s,
            };

            // ── Per-byte steps (10 total) ─────────────────────────────────────────
            // Main loop steps, run once per byte
            var loopSteps = new StringTransform.Wf[]
            {
                w => w.s = w.ps + (ulong)w.pos,
                w => w.s = w.s + w.kt[3],
                w => w.s = w.s + w.a,
                w => w.s = Rl(w.s, 17),
                w => w.ps = w.s,
                w => w.s >>= 23,
                w => w.s ^= w.src[w.pos],
                w => w.s ^= w.ps,
                w => w.s ^= w.rb,
                w => { w.dst[w.pos] = (byte)w.s; w.pos++; },
            };

            // ── Decoy pool: fold-based transforms (43 entries) ────────────────────
            // These work on _x0, _x1, _x2, _x3 fold states and _xb,
            // separate from the decoding pipeline.
            var decoySteps = new StringTransform.Wf[]
            {
                w => w._x0 = Rl(w._x0, 13),
                w => w._x1 ^= w._x2,
                w => w._x2 += 7640891576956012808UL,
                w => w._xb = (byte)(w._x0 >> 40),
                w => w._x0 = w._x1 * 6364136223846793005UL,
                w => w._x2 = ~w._x0 ^ w._x1,
                w => w._x3 = Rl(w._x3 ^ w._x0, 31),
                w => w._x1 -= 7046029254386353131UL,
                w => w._x0 ^= w._x0 >> 33,
                w => w._x2 = w._x2 * 18397679294719823053UL,
                w => w._xb ^= (byte)(w._x1 >> 56),
                w => w._x3 += w._x2,
                w => w._x0 = Rl(w._x0, 27) ^ w._x3,
                w => w._x1 ^= w._x1 >> 29,
                w => w._x2 = w._x2 * 14181476777654086739UL,
                w => w._x3 ^= (w._x0 << 5) | (w._x0 >> 59),
                w => w._xb += (byte)((w._x2 & 0xFF)),
                w => w._x0 = w._x2 ^ (w._x2 >> 17),
                w => w._x1 = Rl(w._x1, 45),
                w => w._x3 -= w._x1,
                w => w._x0 ^= 5871781006564002452UL,
                w => w._x2 = Rl(w._x2 + w._x3, 23),
                w => w._xb = (byte)(w._x3 >> 48),
                w => w._x1 = w._x0 + Rl(w._x1, 37),
                w => w._x3 ^= w._x2 >> 11,
                w => w._x0 = w._x0 * 11507291218515648293UL,
                w => w._x2 ^= Rl(w._x3, 19),
                w => w._x1 += 2685821657736338717UL,
                w => w._xb ^= (byte)(w._x0 >> 32),
                w => w._x3 = Rl(w._x0 ^ w._x1, 41),
                w => w._x0 = w._x2 - w._x3,
                w => w._x1 = w._x3 ^ (w._x3 << 7),
                w => w._x2 = w._x0 * 13787848793156543929UL,
                w => w._x3 ^= Rl(w._x1, 53),
                w => w._xb += 157,
                w => w._x0 = Rl(w._x0, 29) + w._x2,
                w => w._x1 ^= 10723151780598845931UL,
                w => w._x3 += Rl(w._x2, 7),
                w => w._x2 = w._x0 ^ Rl(w._x1, 11),
                w => w._x0 = w._x3 * 15485907386658061715UL,
                w => w._x1 = Rl(w._x0 + w._x2, 33),
                w => w._x3 ^= w._x1 << 3,
                w => w._xb ^= (byte)(w._x2 >> 24),
            };

            // ── Build the pool ────────────────────────────────────────────────────
            _wp = new StringTransform.Wf[PoolSize];
            var poolPositions = Enumerable.Range(0, PoolSize).ToArray();
            // Fisher–Yates shuffle, so every pool slot is used exactly once.
            for (int i = poolPositions.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int tmp = poolPositions[i];
                poolPositions[i] = poolPositions[j];
                poolPositions[j] = tmp;
            }

            // Fill pool sequentially from shuffled positions
            // Block real steps first (sequential at front), then decoys at remaining positions
            int posIdx = 0;
            // Real steps must keep their array order here, because BuildRoute runs them in the
            // order of realInitPos and realLoopPos.
            var realInitPos = new int[RealInitCount];
            for (int i = 0; i < RealInitCount; i++)
            {
                realInitPos[i] = poolPositions[posIdx];
                _wp[poolPositions[posIdx]] = initSteps[i];
                posIdx++;
            }

            var realLoopPos = new int[RealStepCount];
            for (int i = 0; i < RealStepCount; i++)
            {
                realLoopPos[i] = poolPositions[posIdx];
                _wp[poolPositions[posIdx]] = loopSteps[i];
                posIdx++;
            }

            var decoyPositions = new int[decoySteps.Length];
            // With 11 + 10 + 43 = 64 steps the pool is exactly full. Adding a real or decoy step
            // without raising PoolSize drops trailing decoys from decoyPositions, leaving zero
            // entries that point at slot 0's step.
            for (int i = 0; i < decoySteps.Length && posIdx < PoolSize; i++)
            {
                decoyPositions[i] = poolPositions[posIdx];
                _wp[poolPositions[posIdx]] = decoySteps[i];
                posIdx++;
            }

            // Fill remaining pool slots with decoys (PoolSize - total block step count)
            while (posIdx < PoolSize)
            {
                // This only runs when there are fewer steps than PoolSize slots. With the current
                // counts it runs zero times.
                _wp[poolPositions[posIdx]] = decoySteps[rng.Next(decoySteps.Length)];
                posIdx++;
            }

            _wi = BuildRoute(realInitPos, decoyPositions, decoySteps.Length,
                             rng, InitDecoyCount);
            _ws = BuildRoute(realLoopPos, decoyPositions, decoySteps.Length,
                             rng, StepDecoyCount);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static ulong Rl(ulong v, int n) { n &= 63; return (v << n) | (v >> (PoolSize - n)); }

        internal static byte[] ProcessA(byte[] src, int addr, bool encode)
        {
            // Only the low byte of addr seeds the key, so addresses 256 bytes apart start with the
            // same key.
            byte key = (byte)((addr & 0xFF) ^ _xm);
            var dst = new byte[src.Length];
            if (encode)
            {
                // Each output byte becomes the next key. Decode below uses the input byte instead,
                // and that same byte is the previous ciphertext, so decode exactly inverts encode.
                for (int i = 0; i < src.Length; i++) { dst[i] = (byte)(src[i] ^ key); key = dst[i]; }
            }
            else
            {
                for (int i = 0; i < src.Length; i++) { dst[i] = (byte)(src[i] ^ key); key = src[i]; }
            }
            return dst;
        }

        internal static byte[] ProcessB(byte[] src, uint addr)
        {
            // Each call gets its own state object, so calls on different threads share only the
            // read-only pool and routes.
            var w = new StringTransform.Wc
            {
                a = addr,
                src = src,
                dst = new byte[src.Length],
                pos = 0,
                _x0 = (ulong)addr * 1099511628211UL,
                _x1 = ~((ulong)addr),
                _x2 = Rl(addr, 17),
                _x3 = addr ^ 0xDEADBEEFu,
                _xb = (byte)(addr >> 8),
            };
            // Run the init route
            for (int i = 0; i < _wi.Length; i++) _wp[_wi[i]](w);
            // Main loop: run the step route once per byte
            for (int b = 0; b < src.Length; b++)
            {
                // The last step of the loop route writes dst[pos] and advances pos, so each pass
                // produces exactly one byte. An empty src still runs the init route and returns an
                // empty array.
                for (int i = 0; i < _ws.Length; i++)
                    _wp[_ws[i]](w);
            }
            return w.dst;
        }

        // Evaluates both algorithms against up to 10 known entries
        // and returns true (WWE2K26) when B wins more samples than A.
        internal static bool EvaluateMode(byte[] fileBytes, List<(uint objStart, uint rawSize, uint outSize)> entries, string hint)
        {
            // A hint containing "2K26" in any case selects the WWE2K26 path without sampling the
            // file.
            if (!string.IsNullOrEmpty(hint) && hint.IndexOf("2K26", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            int sampleCount = Math.Min(entries.Count, 10);
            int scoreA = 0, scoreB = 0;

            for (int i = 0; i < sampleCount; i++)
            {
                var (objStart, rawSize, _) = entries[i];
                // Empty entries and entries that run past the end of the file are skipped and
                // count for neither scheme.
                if (rawSize == 0 || objStart + rawSize > (uint)fileBytes.Length) continue;

                var chunk = new byte[rawSize];
                Array.Copy(fileBytes, (long)objStart, chunk, 0, (int)rawSize);

                int a = Score(ProcessA(chunk, (int)objStart, false));
                int b = Score(ProcessB(chunk, objStart));
                // A tied sample scores for neither. If every sample ties, or there are no entries,
                // the result is false, which means Legacy.
                if (a > b) scoreA++;
                else if (b > a) scoreB++;
            }

            return scoreB > scoreA;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static int Score(byte[] data)
        {
            int s = 0;
            foreach (var b in data)
            {
                // A byte counts as plausible text if it is printable ASCII, tab, LF or CR, or in
                // 0x80–0xF7. For example, "Hi\n" scores 3, while 0x00 or 0xFF add nothing.
                if ((b >= 0x20 && b <= 0x7E) || b == 0x0A || b == 0x0D || b == 0x09) s++;  // printable + \n \r \t
                else if (b >= 0x80 && b <= 0xF7) s++;                                        // UTF-8 multibyte
            }
            return s;
        }

    }
}
