/*
 * A command-line bridge that confirms the processor is AMD, opens a ZenStates-Core Cpu, and reads
 * or writes per-core Curve Optimizer margins and the all-core boost frequency limit through the
 * SMU. Main picks the action from the first argument, and each write path writes, then reads the
 * value back to check it. Every successful action ends with PrintState printing one JSON line. Any
 * failure prints a JSON error line instead. EnabledCores builds the core list that reads and
 * writes share, and EncodeCore turns each core's SmuIndex into the argument the SMU calls take.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Text;
using ZenStates.Core;
using ZenStates.Core.Drivers;

internal static class Program
{
    private const string BridgeVersion = "1.41";

    /// <summary>
    /// One enabled core. LogicalIndex counts enabled cores in order, SmuIndex is ccd * 8 + slot,
    /// and PerformanceRank is 0 when the topology gives no rank.
    /// </summary>
    private sealed class CoreSlot
    {
        public int LogicalIndex;
        public int SmuIndex;
        public int Ccd;
        public int Slot;
        public int PerformanceRank;
    }

    private static string Escape(string value)
    {
        if (value == null) return "";
        var sb = new StringBuilder(value.Length + 8);
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\r': sb.Append("\\r"); break;
                case '\n': sb.Append("\\n"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (ch < 0x20) sb.Append("\\u" + ((int)ch).ToString("x4"));
                    else sb.Append(ch);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes to standard output, the same stream as success output, so a caller reads exactly one
    /// JSON line either way.
    /// </summary>
    private static void Error(string code, string message)
    {
        Console.WriteLine("{\"ok\":false,\"errorCode\":\"" + Escape(code) + "\",\"error\":\"" + Escape(message) + "\"}");
    }

    /// <summary>
    /// Returns true at the first WMI processor row whose manufacturer or name contains "AMD",
    /// ignoring case. On false, name holds the last row's name, or is empty if there were no rows.
    /// </summary>
    private static bool IsAmdProcessor(out string name)
    {
        name = "";
        using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Name FROM Win32_Processor"))
        {
            foreach (ManagementObject item in searcher.Get())
            {
                var manufacturer = Convert.ToString(item["Manufacturer"], CultureInfo.InvariantCulture) ?? "";
                name = Convert.ToString(item["Name"], CultureInfo.InvariantCulture) ?? "";
                if (manufacturer.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The CCD count is the larger of the disable-map length and the topology's CCD count (at least
    /// 1). CCDs past the map use map 0, so all their slots count as enabled. Cores stop being added
    /// once physicalCores is reached.
    /// </summary>
    private static List<CoreSlot> EnabledCores(Cpu cpu)
    {
        var cores = new List<CoreSlot>();
        var disableMap = cpu.info.topology.coreDisableMap ?? new uint[0];
        var ccdCount = Math.Max(disableMap.Length, (int)Math.Max(1u, cpu.info.topology.ccds));
        int logical = 0;
        for (int ccd = 0; ccd < ccdCount; ccd++)
        {
            uint map = ccd < disableMap.Length ? disableMap[ccd] : 0;
            for (int slot = 0; slot < 8; slot++)
            {
                // A set bit in the disable map means the slot is disabled. With map 0x0C on CCD 0,
                // slots 2 and 3 are skipped and slot 4 gets logical index 2 and SmuIndex 4.
                if (((~map) >> slot & 1u) == 0) continue;
                // This break leaves only the slot loop, but later CCDs break at their first
                // enabled slot, so the count stays capped.
                if (logical >= (int)cpu.info.topology.physicalCores) break;
                int rank = 0;
                var perf = cpu.info.topology.performanceOfCore;
                if (perf != null && logical < perf.Length) rank = (int)perf[logical];
                cores.Add(new CoreSlot
                {
                    LogicalIndex = logical,
                    SmuIndex = ccd * 8 + slot,
                    Ccd = ccd,
                    Slot = slot,
                    PerformanceRank = rank
                });
                logical++;
            }
        }
        return cores;
    }

    /// <summary>
    /// APU SMU types take the flat index. Others take the CCD in bits 28 and up and the slot from
    /// bit 20. SmuIndex 9 gives CCD 1, slot 1, and ((1 &lt;&lt; 8) | 1) &lt;&lt; 20 = 0x10100000.
    /// </summary>
    private static uint EncodeCore(Cpu cpu, int smuIndex)
    {
        var t = cpu.smu.SMU_TYPE;
        if (t >= SMU.SmuType.TYPE_APU0 && t <= SMU.SmuType.TYPE_APU2)
            return (uint)smuIndex;
        var ccd = smuIndex / 8;
        var slot = smuIndex % 8;
        return (uint)(((ccd << 8) | slot) << 20);
    }

    /// <summary>
    /// Returns null when the SMU read gives no value. The unsigned result is cast to int, so
    /// negative margins come back signed.
    /// </summary>
    private static int? ReadMargin(Cpu cpu, CoreSlot core)
    {
        var value = cpu.GetPsmMarginSingleCore(EncodeCore(cpu, core.SmuIndex));
        if (!value.HasValue) return null;
        return (int)value.Value;
    }

    /// <summary>
    /// Support means either the RSMU or MP1 mailbox has a non-zero message ID for setting the
    /// margin. FmaxSupported below applies the same test to the boost-limit message.
    /// </summary>
    private static bool CoSupported(Cpu cpu)
    {
        return cpu.smu.Rsmu.SMU_MSG_SetDldoPsmMargin != 0 || cpu.smu.Mp1Smu.SMU_MSG_SetDldoPsmMargin != 0;
    }

    private static bool FmaxSupported(Cpu cpu)
    {
        return cpu.smu.Rsmu.SMU_MSG_SetBoostLimitFrequencyAllCores != 0 || cpu.smu.Mp1Smu.SMU_MSG_SetBoostLimitFrequencyAllCores != 0;
    }

    /// <summary>
    /// The "co" field is null when the margin read fails, so one bad core does not stop the whole
    /// report.
    /// </summary>
    private static string CoreJson(Cpu cpu, CoreSlot core)
    {
        var margin = ReadMargin(cpu, core);
        return "{\"logicalIndex\":" + core.LogicalIndex +
            ",\"smuIndex\":" + core.SmuIndex +
            ",\"ccd\":" + core.Ccd +
            ",\"slot\":" + core.Slot +
            ",\"performanceRank\":" + core.PerformanceRank +
            ",\"co\":" + (margin.HasValue ? margin.Value.ToString(CultureInfo.InvariantCulture) : "null") + "}";
    }

    private static void PrintState(Cpu cpu, string action)
    {
        var cores = EnabledCores(cpu);
        var list = new List<string>();
        foreach (var core in cores) list.Add(CoreJson(cpu, core));
        uint fmax = 0;
        // An Fmax read failure is swallowed and reported as fmaxMhz 0.
        try { fmax = cpu.GetFMax(); } catch { }
        // physicalCores reports the size of the enabled-core list, not the topology value.
        Console.WriteLine("{\"ok\":true,\"action\":\"" + Escape(action) + "\"," +
            "\"bridgeVersion\":\"" + BridgeVersion + "\"," +
            "\"cpuName\":\"" + Escape(cpu.systemInfo.CpuName) + "\"," +
            "\"codeName\":\"" + Escape(cpu.systemInfo.CodeName) + "\"," +
            "\"biosVersion\":\"" + Escape(cpu.systemInfo.BiosVersion) + "\"," +
            "\"agesaVersion\":\"" + Escape(cpu.systemInfo.AgesaVersion) + "\"," +
            "\"smuVersion\":\"" + Escape(cpu.systemInfo.SmuVersionString) + "\"," +
            "\"physicalCores\":" + cores.Count + "," +
            "\"coSupported\":" + (CoSupported(cpu) ? "true" : "false") + "," +
            "\"fmaxSupported\":" + (FmaxSupported(cpu) ? "true" : "false") + "," +
            "\"fmaxMhz\":" + fmax + "," +
            "\"cores\":[" + string.Join(",", list) + "]}");
    }

    /// <summary>
    /// Accepts -50 to 50 inclusive. Invariant culture with NumberStyles.Integer allows a sign and
    /// surrounding whitespace.
    /// </summary>
    private static int ParseMargin(string value)
    {
        int margin;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out margin) || margin < -50 || margin > 50)
            throw new ArgumentException("CO must be an integer from -50 to 50");
        return margin;
    }

    /// <summary>
    /// Writes every core first, then verifies every core. A rejection partway through leaves the
    /// earlier cores at the new margin.
    /// </summary>
    private static void SetAll(Cpu cpu, int margin)
    {
        if (!CoSupported(cpu)) throw new InvalidOperationException("Curve Optimizer is not supported by this SMU");
        var cores = EnabledCores(cpu);
        foreach (var core in cores)
        {
            if (!cpu.SetPsmMarginSingleCore(EncodeCore(cpu, core.SmuIndex), margin))
                throw new InvalidOperationException("SMU rejected CO write for logical core " + core.LogicalIndex);
        }
        foreach (var core in cores)
        {
            var actual = ReadMargin(cpu, core);
            if (!actual.HasValue || actual.Value != margin)
                throw new InvalidOperationException("CO read-back mismatch on logical core " + core.LogicalIndex);
        }
    }

    /// <summary>
    /// logicalIndex uses EnabledCores numbering, not the SMU index. The caller has already
    /// range-checked the margin.
    /// </summary>
    private static void SetCore(Cpu cpu, int logicalIndex, int margin)
    {
        var cores = EnabledCores(cpu);
        var core = cores.Find(c => c.LogicalIndex == logicalIndex);
        if (core == null) throw new ArgumentException("Unknown logical core " + logicalIndex);
        if (!cpu.SetPsmMarginSingleCore(EncodeCore(cpu, core.SmuIndex), margin))
            throw new InvalidOperationException("SMU rejected CO write for logical core " + logicalIndex);
        var actual = ReadMargin(cpu, core);
        if (!actual.HasValue || actual.Value != margin)
            throw new InvalidOperationException("CO read-back mismatch on logical core " + logicalIndex);
    }

    /// <summary>
    /// Values are in logical core order, and their count must equal the number of enabled cores.
    /// Because logical indices run 0, 1, 2 in list order, i in the messages equals the core's
    /// LogicalIndex.
    /// </summary>
    private static void SetProfile(Cpu cpu, string csv)
    {
        var parts = csv.Split(',');
        var cores = EnabledCores(cpu);
        if (parts.Length != cores.Count) throw new ArgumentException("Profile core count does not match this CPU");
        // Every value is validated before the first write, so a bad entry leaves all cores unchanged.
        var margins = Array.ConvertAll(parts, ParseMargin);
        for (int i = 0; i < cores.Count; i++)
        {
            if (!cpu.SetPsmMarginSingleCore(EncodeCore(cpu, cores[i].SmuIndex), margins[i]))
                throw new InvalidOperationException("SMU rejected CO write for logical core " + i);
        }
        for (int i = 0; i < cores.Count; i++)
        {
            var actual = ReadMargin(cpu, cores[i]);
            if (!actual.HasValue || actual.Value != margins[i])
                throw new InvalidOperationException("CO profile read-back mismatch on logical core " + i);
        }
    }

    private static int Main(string[] args)
    {
        try
        {
            string processorName;
            if (!IsAmdProcessor(out processorName))
            {
                Error("unsupported_vendor", "AMD processor required; detected " + processorName);
                return 2;
            }
            // With no arguments the action is probe. Lowercasing makes actions case-insensitive,
            // and an argument count that does not match the action falls through to the usage
            // error.
            var action = args.Length > 0 ? args[0].ToLowerInvariant() : "probe";
            using (var cpu = new Cpu())
            {
                // A failed driver start is turned into an exception here so no SMU call is tried.
                if (cpu.Status == IODriver.LibStatus.INITIALIZE_ERROR)
                    throw new InvalidOperationException(cpu.LastError != null ? cpu.LastError.Message : "ZenStates-Core initialization failed");
                if (action == "probe" || action == "read")
                {
                    PrintState(cpu, action);
                }
                else if (action == "set-all" && args.Length == 2)
                {
                    SetAll(cpu, ParseMargin(args[1]));
                    PrintState(cpu, action);
                }
                else if (action == "set-core" && args.Length == 3)
                {
                    // A non-numeric index throws FormatException, which the outer catch reports
                    // like any other error.
                    var logicalIndex = int.Parse(args[1], CultureInfo.InvariantCulture);
                    SetCore(cpu, logicalIndex, ParseMargin(args[2]));
                    PrintState(cpu, action);
                }
                else if (action == "set-profile" && args.Length == 2)
                {
                    SetProfile(cpu, args[1]);
                    PrintState(cpu, action);
                }
                else if (action == "set-fmax" && args.Length == 2)
                {
                    // The range check runs before any write, so 500 fails without touching the
                    // SMU.
                    var fmax = uint.Parse(args[1], CultureInfo.InvariantCulture);
                    if (fmax < 1000 || fmax > 8000)
                        throw new ArgumentException("Fmax must be from 1000 to 8000 MHz");
                    // The support check runs first, and because of short-circuiting SetFMax is
                    // never called when the message is missing.
                    if (!FmaxSupported(cpu) || !cpu.SetFMax(fmax))
                        throw new InvalidOperationException("SMU rejected Fmax write");
                    // Read-back must equal the requested MHz exactly; any rounding by the SMU
                    // counts as a mismatch.
                    var actual = cpu.GetFMax();
                    if (actual != fmax) throw new InvalidOperationException("Fmax read-back mismatch");
                    PrintState(cpu, action);
                }
                else
                {
                    throw new ArgumentException("Usage: probe | read | set-all <co> | set-core <index> <co> | set-profile <csv> | set-fmax <mhz>");
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Every exception, including usage and parse errors, is reported with errorCode
            // smu_error and exit code 1. Exit code 2 is reserved for a non-AMD processor.
            Error("smu_error", ex.Message);
            return 1;
        }
    }
}
