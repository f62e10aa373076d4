using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace PcCheck
{
    // The kernel32 stand-in finds \\.\PhysicalDriveN in the folder named by PCC_MACHINE, which
    // these tests point at their own folder.
    [Collection("PCC_MACHINE")]
    public class DiskTests : MachineFolderTest
    {
        public DiskTests() { Directory.CreateDirectory(Path.Combine(dir, "disks")); }

        void Image(int n, long size)
        {
            using (var f = File.Create(Path.Combine(dir, "disks", "PhysicalDrive" + n + ".img"))) f.SetLength(size);
        }

        static Row Find(List<Row> rows, string item) { return rows.Find(r => r.Item == item); }

        [Fact]
        public void UnknownDiskIsScannedThroughTheRawDeviceAtItsOwnSize()
        {
            Image(3, 64L << 20);
            List<Row> rows = Tests.Disk(new DiskTarget { Number = 3, Name = "(알 수 없음)" }, null, CancellationToken.None);
            Assert.Equal("저장장치 테스트 — 디스크 3 · (알 수 없음)", rows[0].Item);
            Assert.Equal("정상 — 이상 신호 없음", rows[0].Value);
            Assert.Equal("OS·부팅 디스크로 적합", Find(rows, "  권장 용도").Value);
            Assert.StartsWith("1000곳 × 1024KB (디스크 전체에 고르게) · 실패 0 · 느린 곳 0", Find(rows, "  표면 검사").Value);
            Assert.StartsWith("500회 × 4KB", Find(rows, "  임의 읽기").Value);
            Assert.StartsWith("읽지 못함", Find(rows, "  SMART").Value);
            Row write = Find(rows, "  임시 파일 쓰기/읽기");
            Assert.StartsWith("하지 않음 — ", write.Value);
            Assert.EndsWith("읽기 전용 표면 검사만 함", write.Value);
        }

        [Fact]
        public void BlocksThatCannotBeReadAreBadSectors()
        {
            Image(4, 32L << 20);
            List<Row> rows = Tests.Disk(new DiskTarget { Number = 4, Size = 64L << 20 }, null, CancellationToken.None);
            Assert.Equal(St.Bad, rows[0].Status);
            // The 1000 blocks are spread over 64 MB; the 508 that start past 31 MB end beyond the image.
            Assert.StartsWith("읽기 실패(배드섹터) 508곳, 임의 읽기 실패 ", Find(rows, "  판정 근거").Value);
            Assert.Equal("사용 부적합 — OS·데이터 모두 위험, 교체하세요", Find(rows, "  권장 용도").Value);
        }

        [Fact]
        public void DiskThatCannotBeOpenedGetsNoSurfaceVerdict()
        {
            List<Row> rows = Tests.Disk(new DiskTarget { Number = 5 }, null, CancellationToken.None);
            Assert.Equal("하지 못함 — 디스크를 열지 못함 (오류 2)", Find(rows, "  표면 검사").Value);
            Assert.Null(Find(rows, "  임의 읽기"));
            Assert.Equal(St.Info, Find(rows, "  권장 용도").Status);
        }

        [Fact]
        public void StoppedWriteDeletesTheTempFile()
        {
            string vol = Path.Combine(dir, "vol");
            Directory.CreateDirectory(vol);
            int filesAtStop = -1;
            using (var cts = new CancellationTokenSource())
            {
                List<Row> rows = Tests.Disk(new DiskTarget { Number = 6, VolumeRoot = vol }, (pct, msg) =>
                {
                    if (msg.StartsWith("임시 파일 쓰기 중... 4 MB")) { filesAtStop = Directory.GetFiles(vol).Length; cts.Cancel(); }
                }, cts.Token);
                Assert.EndsWith("(중지됨 — 일부만 검사)", rows[0].Value);
                Assert.Null(Find(rows, "  임시 파일 쓰기/읽기"));
            }
            Assert.Equal(1, filesAtStop);
            Assert.Empty(Directory.GetFiles(vol));
        }
    }
}
