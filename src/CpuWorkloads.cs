using System;
using System.IO;
using System.IO.Compression;

namespace PcCheck
{
    /// <summary>
    /// CPU 부하 테스트의 연산 다섯 가지. 입력이 고정이라 어느 코어에서 돌려도 결과가 같아야 한다 —
    /// 다르면 그 코어의 계산 오류다. 한 인스턴스는 한 스레드 전용(캐시·압축 버퍼)이고, 공유 메모리는
    /// 모든 스레드가 나눠 쓰는 한 버퍼에서 자기 구역만 쓴다.
    /// </summary>
    internal sealed class CpuWorkloads
    {
        // Index 4 must stay the shared-memory kind: CpuJudge.Accuracy reads it as such.
        internal static readonly string[] Names = { "정수", "실수", "압축", "캐시", "공유 메모리" };
        // 정수 연산 한 번의 반복 수. 점수는 초당 (반복 수 / 1000)의 합
        internal const int IntRounds = 1 << 18;

        readonly int[] next;              // 캐시: 한 바퀴짜리 순열(포인터 따라가기)
        readonly byte[] text;             // 압축 입력
        readonly long[] shared;
        readonly int from, count;         // 공유 메모리에서 이 스레드의 구역

        /// <param name="slice">공유 버퍼에서 쓸 구역 번호 (0..slices-1)</param>
        public CpuWorkloads(long[] shared, int slice, int slices)
        {
            this.shared = shared;
            count = shared.Length / slices;
            from = slice * count;
            // Sattolo's shuffle gives one cycle through all 256K entries (1 MB), so the walk
            // touches every entry before it repeats.
            next = new int[1 << 18];
            for (int i = 0; i < next.Length; i++) next[i] = i;
            ulong r = 88172645463325252UL;
            for (int i = next.Length - 1; i > 0; i--)
            {
                r ^= r << 13; r ^= r >> 7; r ^= r << 17;
                int j = (int)(r % (ulong)i);
                int t = next[i]; next[i] = next[j]; next[j] = t;
            }
            // 압축이 되는 글: 고정된 단어를 의사 난수로 늘어놓은 64KB
            string[] words = { "CPU", "부하", "테스트", "memory", "cache", "0123456789", "검사", "core", " ", "\r\n" };
            var ms = new MemoryStream();
            r = 2463534242UL;
            while (ms.Length < 65536)
            {
                r ^= r << 13; r ^= r >> 7; r ^= r << 17;
                byte[] w = System.Text.Encoding.UTF8.GetBytes(words[r % (ulong)words.Length]);
                ms.Write(w, 0, w.Length);
            }
            text = ms.ToArray();
        }

        /// <summary>kind번 연산을 한 번 돌린 결과 (같은 kind면 늘 같은 값)</summary>
        public ulong Run(int kind)
        {
            switch (kind)
            {
                case 0: return Integer();
                case 1: return Float();
                case 2: return Compress();
                case 3: return Cache();
                default: return Shared();
            }
        }

        static ulong Integer()
        {
            ulong h = 0x9E3779B97F4A7C15UL;
            for (uint i = 1; i <= IntRounds; i++)
            {
                h ^= h << 13; h ^= h >> 7; h ^= h << 17;
                // The division keeps the divider busy as well as the adder and multiplier.
                h = h * 0xBF58476D1CE4E5B9UL + (h >> 29) / i;
            }
            return h;
        }

        static ulong Float()
        {
            double x = 1.0, y = 0.0;
            for (int i = 1; i <= 200000; i++)
            {
                x = x * 1.0000001 + Math.Sqrt(i) / (i + 0.5);
                y += x / (i * 3.0 + 1.0);
            }
            return (ulong)BitConverter.DoubleToInt64Bits(x) ^ (ulong)BitConverter.DoubleToInt64Bits(y);
        }

        ulong Compress()
        {
            var packed = new MemoryStream();
            using (var z = new DeflateStream(packed, CompressionMode.Compress, true)) z.Write(text, 0, text.Length);
            packed.Position = 0;
            var back = new MemoryStream();
            using (var z = new DeflateStream(packed, CompressionMode.Decompress)) z.CopyTo(back);
            // The result covers both ways: the packed bytes and the bytes unpacked again.
            return Fnv(Fnv(0xCBF29CE484222325UL, packed.ToArray()), back.ToArray());
        }

        ulong Cache()
        {
            int p = 0; ulong h = 0;
            for (int i = 0; i < next.Length; i++) { p = next[p]; h = h * 31 + (ulong)p; }
            return h;
        }

        ulong Shared()
        {
            // 자기 구역에 정해진 무늬를 쓰고 다시 읽는다 — 구역이 어디든 결과는 같다.
            ulong v = 0x2545F4914F6CDD1DUL, h = 0;
            for (int i = 0; i < count; i++) { v ^= v << 13; v ^= v >> 7; v ^= v << 17; shared[from + i] = (long)v; }
            for (int i = 0; i < count; i++) h = h * 0x100000001B3UL ^ (ulong)shared[from + i];
            return h;
        }

        static ulong Fnv(ulong h, byte[] b)
        {
            foreach (byte x in b) { h ^= x; h *= 0x100000001B3UL; }
            return h;
        }
    }
}
