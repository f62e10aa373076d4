/*
 * Tests that each write a fake wmi.json into the test's machine folder and then run a Checks
 * routine against it, asserting on the returned rows, disk signals, verdicts or targets. Machine
 * must run before Run or any direct Checks call, since the checks read that file. Run picks the
 * first step whose Group matches and executes it through Checks.Safe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PcCheck
{
    // Checks' WMI reads on a machine of the test's own (PCC_MACHINE is process-wide, hence the collection).
    [Collection("PCC_MACHINE")]
    public class WmiTests : MachineFolderTest
    {
        // Writes wmi.json ({namespace: {class: [instances]}}, ' for ") to the test's machine folder.
        void Machine(string namespaces)
        {
            // Every apostrophe becomes a double quote, so no value here can contain an apostrophe.
            // A C# "\\\\" is two backslashes, which JSON reads as one: 'root\\\\cimv2' ends up as
            // the namespace root\cimv2.
            File.WriteAllText(Path.Combine(dir, "wmi.json"),
                ("{'char16': ['MSFT_Partition.DriveLetter'], 'namespaces': {" + namespaces + "}}").Replace('\'', '"'));
        }

        /// <summary>
        /// Opens the storage namespace object without closing it, so each caller appends its
        /// classes and the closing brace.
        /// </summary>
        const string Storage = "'root\\\\Microsoft\\\\Windows\\\\Storage': {";

        static List<Row> Run(string group)
        {
            // First throws InvalidOperationException if no step has this group.
            return Checks.Safe(Checks.Steps.First(s => s.Group == group));
        }

        [Fact]
        public void DiskSmartComesFromTheRelatedReliabilityCounter()
        {
            // The disk's __related points at counter 'a', and counter 'b' carries 9 uncorrected
            // read errors as a decoy. The expected reason of 3 errors shows that only the related
            // counter was read.
            Machine(Storage +
                "'MSFT_PhysicalDisk': [{'DeviceId': '0', 'MediaType': 4, 'HealthStatus': 0, '__related': {'MSFT_StorageReliabilityCounter': {'DeviceId': 'a'}}}]," +
                "'MSFT_StorageReliabilityCounter': [{'DeviceId': 'b', 'ReadErrorsUncorrected': 9}, {'DeviceId': 'a', 'Wear': 12, 'ReadErrorsUncorrected': 3, 'WriteErrorsUncorrected': 0, 'Temperature': 45}]}");
            var s = new DiskSignals();
            Checks.FillDiskSmart(s, 0);
            DiskVerdict v = Checks.EvaluateDisk(s);
            Assert.True(s.IsSsd);
            Assert.Equal(12, s.Wear);
            Assert.Equal(St.Bad, v.Status);
            Assert.Equal(new[] { "복구 불가 읽기 오류 3건" }, v.Reasons);
        }

        [Fact]
        public void GpuLinkNarrowerThanCardAndSlotIsWarned()
        {
            // The card runs at x8 while both the card and its parent slot (found through
            // DEVPKEY_Device_Parent) allow x16 at the same speed, so only the width gap should
            // trigger the warning.
            Machine("'root\\\\cimv2': {" +
                "'Win32_VideoController': [{'Name': 'GPU X', 'PNPDeviceID': 'PCI\\\\VEN_10DE&DEV_2786\\\\4&1', 'ConfigManagerErrorCode': 0}]," +
                "'Win32_PnPEntity': [" +
                "{'DeviceID': 'PCI\\\\VEN_10DE&DEV_2786\\\\4&1', '__deviceProperties': {'DEVPKEY_PciDevice_CurrentLinkSpeed': 4, 'DEVPKEY_PciDevice_CurrentLinkWidth': 8," +
                " 'DEVPKEY_PciDevice_MaxLinkSpeed': 4, 'DEVPKEY_PciDevice_MaxLinkWidth': 16, 'DEVPKEY_Device_Parent': 'PCI\\\\ROOT\\\\3&8'}}," +
                "{'DeviceID': 'PCI\\\\ROOT\\\\3&8', '__deviceProperties': {'DEVPKEY_PciDevice_MaxLinkSpeed': 4, 'DEVPKEY_PciDevice_MaxLinkWidth': 16}}]}");
            Row bus = Run("그래픽카드").Single(r => r.Item == "  버스 인터페이스");
            Assert.Equal(St.Warn, bus.Status);
            Assert.StartsWith("PCIe Gen4 (16 GT/s) x8 · 그래픽카드 최대 Gen4 (16 GT/s) x16 · 슬롯 최대 Gen4 (16 GT/s) x16 · 연결 폭이 x16가 아닌 x8로 좁음", bus.Value);
        }

        [Fact]
        public void UnhealthyDiskIsBadInTheScanWithItsLetters()
        {
            // Partitions are given as E then D, but the expected item lists D:, E:, so letters
            // come out sorted. 1073741824000 / 2^30 = 1000, giving "1000 GB".
            Machine(Storage +
                "'MSFT_PhysicalDisk': [{'DeviceId': '0', 'FriendlyName': 'Disk A', 'MediaType': 3, 'BusType': 11, 'HealthStatus': 2, 'Size': 1073741824000}]," +
                "'MSFT_StorageReliabilityCounter': []," +
                "'MSFT_Partition': [{'DiskNumber': 0, 'DriveLetter': 'E'}, {'DiskNumber': 0, 'DriveLetter': 'D'}]}");
            List<Row> rows = Run("저장장치");
            Row disk = rows.Single(r => r.Item == "디스크 0 · Disk A (D:, E:)");
            Assert.Equal(St.Bad, disk.Status);
            Assert.Equal("HDD · SATA · 1000 GB · 불량 — 즉시 백업 후 교체 권장", disk.Value);
            Assert.Contains(rows, r => r.Item == "  판정 근거" && r.Value == "SMART 건강 불량");
        }

        [Fact]
        public void WithoutTheStorageNamespaceDiskDrivesAreListed()
        {
            // 500107862016 / 2^30 ≈ 465.76, which shows as 465.8 GB. A Status other than OK is
            // expected to give Warn.
            Machine("'root\\\\cimv2': {'Win32_DiskDrive': [{'Model': 'Old Disk', 'Size': 500107862016, 'Status': 'Pred Fail'}]}");
            Row disk = Run("저장장치").Single(r => r.Item == "Old Disk");
            Assert.Equal("465.8 GB · 상태 Pred Fail", disk.Value);
            Assert.Equal(St.Warn, disk.Status);
        }

        [Fact]
        public void ModulesAtDifferentSpeedsAreWarned()
        {
            // B1 has ConfiguredClockSpeed 0, so its shown 2666 MHz must come from Speed. That
            // differs from A1's 3200, which triggers the speed-difference warning.
            Machine("'root\\\\cimv2': {" +
                "'Win32_OperatingSystem': [{'TotalVisibleMemorySize': 16777216, 'FreePhysicalMemory': 8388608}]," +
                "'Win32_PhysicalMemoryArray': [{'MemoryDevices': 2}]," +
                "'Win32_PhysicalMemory': [{'DeviceLocator': 'A1', 'Capacity': 8589934592, 'ConfiguredClockSpeed': 3200, 'Speed': 3200}," +
                " {'DeviceLocator': 'B1', 'Capacity': 8589934592, 'ConfiguredClockSpeed': 0, 'Speed': 2666}]}");
            List<Row> rows = Run("메모리");
            Assert.Contains(rows, r => r.Item == "  B1" && r.Value.EndsWith("2666 MHz"));
            Assert.Contains(rows, r => r.Item == "속도 차이" && r.Status == St.Warn);
        }

        [Fact]
        public void DiskTargetsMapLettersSizesAndKinds()
        {
            // Disks are given in the order 1, 0, 2, but the expected output is sorted by number.
            // The empty drive letter is dropped, and a missing LogicalSectorSize shows as 512.
            // MediaType 0 with no letters is expected as the generic kind with the not-mounted
            // text.
            Machine(Storage +
                "'MSFT_PhysicalDisk': [{'DeviceId': '1', 'FriendlyName': 'HDD', 'MediaType': 3, 'Size': 2000, 'LogicalSectorSize': 4096}," +
                " {'DeviceId': '0', 'FriendlyName': 'NVMe', 'MediaType': 4, 'Size': 1000}, {'DeviceId': '2', 'FriendlyName': 'USB', 'MediaType': 0, 'Size': 64}]," +
                "'MSFT_Partition': [{'DiskNumber': 0, 'DriveLetter': ''}, {'DiskNumber': 0, 'DriveLetter': 'C'}, {'DiskNumber': 1, 'DriveLetter': 'F'}, {'DiskNumber': 1, 'DriveLetter': 'D'}]}");
            List<DiskTarget> t = Checks.DiskTargets();
            Assert.Equal(new[] { "0 NVMe SSD 1000 512 C:", "1 HDD HDD 2000 4096 D:, F:", "2 USB 디스크 64 512 마운트 안 됨" },
                t.Select(x => x.Number + " " + x.Name + " " + x.Kind + " " + x.Size + " " + x.Sector + " " + x.Mount));
        }
    }
}
