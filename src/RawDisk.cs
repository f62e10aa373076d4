using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PcCheck
{
    // 장치(\\.\PhysicalDriveN)나 파일을 Windows 캐시 없이 읽는다 — 저장장치 테스트의 표면·임의 읽기와 임시 파일 다시 읽기.
    // 캐시를 거치지 않는 읽기는 섹터 단위 길이·위치와 정렬된 버퍼가 필요하다.
    internal sealed class RawDisk : IDisposable
    {
        const uint GENERIC_READ = 0x80000000, FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;
        const uint FILE_FLAG_NO_BUFFERING = 0x20000000, IOCTL_DISK_GET_LENGTH_INFO = 0x7405C;
        const int Align = 4096;

        [StructLayout(LayoutKind.Sequential)]
        struct OVERLAPPED { public IntPtr Internal, InternalHigh; public uint Offset, OffsetHigh; public IntPtr Event; }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);
        // With an OVERLAPPED on a handle opened without FILE_FLAG_OVERLAPPED, the read is synchronous
        // and starts at the OVERLAPPED's offset.
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(IntPtr h, IntPtr buf, uint n, out uint got, ref OVERLAPPED ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(IntPtr h, uint code, IntPtr inBuf, uint inLen, out long length, uint outLen, out uint got, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);

        IntPtr h, mem;
        internal readonly IntPtr Buffer;   // Align 경계에 맞춘 읽기 버퍼
        internal int LastError;

        RawDisk(IntPtr handle, int maxBytes)
        {
            h = handle;
            mem = Marshal.AllocHGlobal(maxBytes + Align);
            Buffer = (IntPtr)(((long)mem + Align - 1) & ~(long)(Align - 1));
        }

        // 열지 못하면 null, error 는 Win32 오류 코드 (5 = 권한 없음)
        internal static RawDisk Open(string path, int maxBytes, out int error)
        {
            IntPtr h = CreateFileW(path, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_NO_BUFFERING, IntPtr.Zero);
            error = Marshal.GetLastWin32Error();
            if (h == IntPtr.Zero || h == (IntPtr)(-1)) return null;
            error = 0;
            return new RawDisk(h, maxBytes);
        }

        // 장치의 크기 (바이트). 모르면 -1.
        internal long Length()
        {
            long len; uint got;
            return DeviceIoControl(h, IOCTL_DISK_GET_LENGTH_INFO, IntPtr.Zero, 0, out len, 8, out got, IntPtr.Zero) ? len : -1;
        }

        // offset 부터 n 바이트를 Buffer 로. 모두 읽었으면 true, ms 는 걸린 시간.
        internal bool Read(long offset, int n, out double ms)
        {
            var ov = new OVERLAPPED { Offset = (uint)offset, OffsetHigh = (uint)(offset >> 32) };
            uint got;
            var sw = Stopwatch.StartNew();
            bool ok = ReadFile(h, Buffer, (uint)n, out got, ref ov);
            ms = sw.Elapsed.TotalMilliseconds;
            LastError = ok ? 0 : Marshal.GetLastWin32Error();
            return ok && got == n;
        }

        public void Dispose()
        {
            if (h != IntPtr.Zero) CloseHandle(h);
            if (mem != IntPtr.Zero) Marshal.FreeHGlobal(mem);
            h = mem = IntPtr.Zero;
        }
    }
}
