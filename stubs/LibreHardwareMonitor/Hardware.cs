// Stand-in for LibreHardwareMonitorLib, which NuGet does not serve. The sensor chips are not rebuilt:
// the sensors are read from Linux sysfs, under /sys or the folder named by SYSFS_ROOT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware
{
    public enum SensorType { Temperature, Voltage, Clock }

    public enum HardwareType { Cpu, Motherboard, SuperIO }

    public interface IParameter { }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    /// <summary>A value file; the value is its number divided by the divisor.</summary>
    internal sealed class FileSensor : ISensor
    {
        public string Name { get; set; }
        public SensorType SensorType { get; set; }
        public float? Value { get; private set; }
        public string Path;
        public float Divisor;

        public void Update()
        {
            Value = float.Parse(File.ReadAllText(Path).Trim(), CultureInfo.InvariantCulture) / Divisor;
        }
    }

    internal sealed class SysfsHardware : IHardware
    {
        public string Name { get; set; }
        public HardwareType HardwareType { get; set; }
        public List<FileSensor> FileSensors = new List<FileSensor>();
        public List<IHardware> Children = new List<IHardware>();

        public ISensor[] Sensors => FileSensors.ToArray<ISensor>();
        public IHardware[] SubHardware => Children.ToArray();

        /// <summary>
        /// Updates only this node's own sensors and never its SubHardware, so the Motherboard
        /// node's Update refreshes none of its chips. In LibreHardwareMonitor, the motherboard's
        /// Update also updates its Super I/O chips.
        /// </summary>
        public void Update()
        {
            foreach (var sensor in FileSensors) sensor.Update();
        }

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
    }

    public sealed class Computer : IComputer
    {
        private static readonly string[] CpuChips = { "k10temp", "zenpower", "coretemp" };
        private readonly List<IHardware> hardware = new List<IHardware>();
        private bool open;

        /// <summary>
        /// IsCpuEnabled and IsMotherboardEnabled are read only inside Open in this stub, so a
        /// change made after Open takes effect only after Close and Open again. In
        /// LibreHardwareMonitor, setting either one on an open Computer adds or removes that
        /// hardware at once.
        /// </summary>
        public bool IsCpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public IList<IHardware> Hardware => hardware.AsReadOnly();

        /// <summary>Finds the hardware once; a chip that appears later needs a new Open.</summary>
        public void Open()
        {
            if (open) return;
            open = true;
            var root = Environment.GetEnvironmentVariable("SYSFS_ROOT") ?? "/sys";
            var cpu = new SysfsHardware { Name = "CPU", HardwareType = HardwareType.Cpu };
            var board = new SysfsHardware { Name = "Motherboard", HardwareType = HardwareType.Motherboard };
            foreach (var chip in Folders(Path.Combine(root, "class", "hwmon")).OrderBy(f => f, StringComparer.Ordinal))
            {
                var nameFile = Path.Combine(chip, "name");
                var name = File.Exists(nameFile) ? File.ReadAllText(nameFile).Trim() : Path.GetFileName(chip);
                var target = CpuChips.Contains(name) ? cpu : new SysfsHardware { Name = name, HardwareType = HardwareType.SuperIO };
                AddChipSensors(target, chip, "temp", "Temperature", SensorType.Temperature);
                AddChipSensors(target, chip, "in", "Voltage", SensorType.Voltage);
                if (target != cpu) board.Children.Add(target);
            }
            foreach (var core in Numbered(Folders(Path.Combine(root, "devices", "system", "cpu")), @"^cpu(\d+)$"))
            {
                var file = Path.Combine(core.Path, "cpufreq", "scaling_cur_freq");
                if (File.Exists(file))
                    cpu.FileSensors.Add(new FileSensor { Name = "Core #" + (core.Number + 1), SensorType = SensorType.Clock, Path = file, Divisor = 1000 });
            }
            if (IsCpuEnabled) hardware.Add(cpu);
            if (IsMotherboardEnabled) hardware.Add(board);
        }

        /// <summary>The sub-folders; none when the folder is missing.</summary>
        private static string[] Folders(string folder)
        {
            return Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0];
        }

        /// <summary>The paths whose file names match the pattern, ordered by the number it captures.</summary>
        private static IEnumerable<(string Path, int Number)> Numbered(string[] paths, string pattern)
        {
            return paths
                .Select(path => (Path: path, Match: Regex.Match(Path.GetFileName(path), pattern)))
                .Where(f => f.Match.Success)
                .Select(f => (f.Path, int.Parse(f.Match.Groups[1].Value, CultureInfo.InvariantCulture)))
                .OrderBy(f => f.Item2);
        }

        /// <summary>Adds each PREFIXN_input (in thousandths) as a sensor named by PREFIXN_label, else "KIND #N".</summary>
        private static void AddChipSensors(SysfsHardware target, string chip, string prefix, string kind, SensorType type)
        {
            foreach (var input in Numbered(Directory.GetFiles(chip), "^" + prefix + @"(\d+)_input$"))
            {
                var label = Path.Combine(chip, prefix + input.Number + "_label");
                var name = File.Exists(label) ? File.ReadAllText(label).Trim() : kind + " #" + input.Number;
                target.FileSensors.Add(new FileSensor { Name = name, SensorType = type, Path = input.Path, Divisor = 1000 });
            }
        }

        public void Close()
        {
            hardware.Clear();
            open = false;
        }

        public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

        public void Traverse(IVisitor visitor)
        {
            foreach (var item in hardware) item.Accept(visitor);
        }
    }
}
