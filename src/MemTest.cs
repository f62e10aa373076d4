using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PcCheck
{
    // 메모리 테스트의 쓰기·비교 단계 — 패턴으로 채우고 다시 읽어 틀린 곳을 찾는다.
    internal static class MemTest
    {
        [StructLayout(LayoutKind.Sequential)]
        struct MEMORYSTATUSEX
        {
            public uint Length, Load;
            public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

        // 한 번에 잡는 메모리 조각 — 조각마다 중지 요청을 확인한다.
        internal const long Chunk = 64L * 1024 * 1024;
        internal static readonly string[] Patterns = { "0101", "1010", "주소", "난수" };
        internal const int WhereLimit = 20;

        // OS가 보고하는 전체·여유 물리 메모리 (바이트)
        internal static bool Status(out long total, out long avail)
        {
            var m = new MEMORYSTATUSEX { Length = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            bool ok = GlobalMemoryStatusEx(ref m);
            total = (long)m.TotalPhys;
            avail = (long)m.AvailPhys;
            return ok;
        }

        // Pattern 2 is each word's own address, so a fault in the address lines shows up as a
        // word holding another word's address. Pattern 3 is xorshift64 from the seed.
        internal static unsafe void Fill(ulong* p, long words, int pattern, ulong seed)
        {
            ulong x = seed;
            for (long i = 0; i < words; i++)
            {
                switch (pattern)
                {
                    case 0: p[i] = 0x5555555555555555UL; break;
                    case 1: p[i] = 0xAAAAAAAAAAAAAAAAUL; break;
                    case 2: p[i] = (ulong)(p + i); break;
                    default: x ^= x << 13; x ^= x >> 7; x ^= x << 17; p[i] = x; break;
                }
            }
        }

        // 틀린 워드 수. 위치(검사 영역 안의 오프셋)·기대값·읽은 값은 where 에 최대 20곳까지.
        internal static unsafe long Compare(ulong* p, long words, int pattern, ulong seed, long offset, List<string> where)
        {
            ulong x = seed;
            long bad = 0;
            for (long i = 0; i < words; i++)
            {
                ulong want;
                switch (pattern)
                {
                    case 0: want = 0x5555555555555555UL; break;
                    case 1: want = 0xAAAAAAAAAAAAAAAAUL; break;
                    case 2: want = (ulong)(p + i); break;
                    default: x ^= x << 13; x ^= x >> 7; x ^= x << 17; want = x; break;
                }
                ulong got = p[i];
                if (got == want) continue;
                bad++;
                if (where.Count < WhereLimit)
                    where.Add(string.Format("오프셋 0x{0:X} · 패턴 {1} · 기대 {2:X16} · 읽음 {3:X16} (비트 {4:X16})",
                        offset + i * 8, Patterns[pattern], want, got, want ^ got));
            }
            return bad;
        }
    }
}
