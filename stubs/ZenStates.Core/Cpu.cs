// Stand-in for ZenStates.Core, which NuGet does not serve. The SMU is not rebuilt: it is simulated from
// the JSON device file named by ZENSTATES_SMU_FILE, and each accepted set is written back to that file.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenStates.Core.Drivers;

namespace ZenStates.Core
{
    public sealed class CpuTopology
    {
        public uint ccds;
        public uint physicalCores;
        public uint[] coreDisableMap;
        public uint[] performanceOfCore;
    }

    public sealed class CpuInfo
    {
        public CpuTopology topology;
    }

    public sealed class SystemInfo
    {
        public string CpuName;
        public string CodeName;
        public string BiosVersion;
        public string AgesaVersion;
        public string SmuVersionString;
    }

    public sealed class Mailbox
    {
        public uint SMU_MSG_SetDldoPsmMargin;
        public uint SMU_MSG_SetBoostLimitFrequencyAllCores;
    }

    public sealed class SMU
    {
        public enum SmuType
        {
            TYPE_CPU,
            TYPE_APU0,
            TYPE_APU1,
            TYPE_APU2
        }

        public SmuType SMU_TYPE;
        public Mailbox Rsmu;
        public Mailbox Mp1Smu;
    }

    public sealed class Cpu : IDisposable
    {
        /// <summary>The device file: the members below plus the SMU's own state.</summary>
        private sealed class Device
        {
            public CpuInfo info { get; set; }
            public SMU smu { get; set; }
            public SystemInfo systemInfo { get; set; }
            /// <summary>The CO margin of each SMU core slot, indexed CCD * 8 + slot.</summary>
            public int[] psmMargins { get; set; }
            public uint fmax { get; set; }
        }

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly string path;
        private readonly Device device;

        public IODriver.LibStatus Status { get; }
        public Exception LastError { get; }
        public CpuInfo info => device?.info;
        public SMU smu => device?.smu;
        public SystemInfo systemInfo => device?.systemInfo;

        public Cpu()
        {
            path = Environment.GetEnvironmentVariable("ZENSTATES_SMU_FILE");
            try
            {
                if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("ZENSTATES_SMU_FILE is not set");
                device = JsonSerializer.Deserialize<Device>(File.ReadAllText(path), Options);
                Status = IODriver.LibStatus.OK;
            }
            catch (Exception ex)
            {
                Status = IODriver.LibStatus.INITIALIZE_ERROR;
                LastError = new InvalidOperationException("SMU device could not be loaded: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The SMU index of an encoded core, or -1 for a slot that is fused off or past the CCDs.
        /// </summary>
        private int SlotIndex(uint coreMask)
        {
            var t = smu.SMU_TYPE;
            // APU types take the flat SMU index; others pack the CCD into bits 28 and up and the
            // slot into bits 20-27.
            var apu = t >= SMU.SmuType.TYPE_APU0 && t <= SMU.SmuType.TYPE_APU2;
            uint ccd = apu ? coreMask / 8 : coreMask >> 28;
            uint slot = apu ? coreMask % 8 : (coreMask >> 20) & 0xFF;
            var map = info.topology.coreDisableMap;
            if (slot >= 8 || ccd >= info.topology.ccds) return -1;
            if (map != null && ccd < map.Length && (map[ccd] >> (int)slot & 1u) != 0) return -1;
            var index = (long)ccd * 8 + slot;
            return index < device.psmMargins.Length ? (int)index : -1;
        }

        public int? GetPsmMarginSingleCore(uint coreMask)
        {
            var index = SlotIndex(coreMask);
            return index < 0 ? (int?)null : device.psmMargins[index];
        }

        public bool SetPsmMarginSingleCore(uint coreMask, int margin)
        {
            var index = SlotIndex(coreMask);
            if (index < 0 || (smu.Rsmu.SMU_MSG_SetDldoPsmMargin == 0 && smu.Mp1Smu.SMU_MSG_SetDldoPsmMargin == 0))
                return false;
            device.psmMargins[index] = margin;
            Save();
            return true;
        }

        public uint GetFMax() => device.fmax;

        public bool SetFMax(uint mhz)
        {
            if (smu.Rsmu.SMU_MSG_SetBoostLimitFrequencyAllCores == 0 && smu.Mp1Smu.SMU_MSG_SetBoostLimitFrequencyAllCores == 0)
                return false;
            device.fmax = mhz;
            Save();
            return true;
        }

        /// <summary>The SMU keeps what it was sent until a reboot, so the file keeps it too.</summary>
        private void Save()
        {
            File.WriteAllText(path, JsonSerializer.Serialize(device, Options));
        }

        public void Dispose()
        {
        }
    }
}
