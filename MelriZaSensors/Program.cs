/*
 * Polls the LibreHardwareMonitor library for CPU and motherboard sensors and prints each snapshot
 * as one line of JSON on standard output. Main opens a Computer. WriteSnapshot then refreshes
 * every hardware node through UpdateVisitor, gathers filtered temperatures, voltages and clocks
 * with the two recursive Collect methods, and serializes them by hand using Escape. An exception
 * inside a snapshot becomes an error line from WriteError and the loop goes on, while one outside
 * it, such as from Open, ends the process with code 1. With --once a single snapshot is written;
 * otherwise one follows each one-second pause.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LibreHardwareMonitor.Hardware;

namespace MelriZaSensors
{
    /// <summary>
    /// Visiting the computer traverses its hardware, and each hardware node is updated and then its
    /// sub-hardware is visited, so the whole tree is refreshed; sensors and parameters need no
    /// action.
    /// </summary>
    internal sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            // Update runs before the sub-hardware is visited, so each level is refreshed parent
            // first and the values read by WriteSnapshot come from this pass.
            hardware.Update();
            foreach (var subHardware in hardware.SubHardware)
                subHardware.Accept(this);
        }

        public void VisitSensor(ISensor sensor)
        {
        }

        public void VisitParameter(IParameter parameter)
        {
        }
    }

    /// <summary>
    /// Holds one temperature sample: the name of the hardware node that owns the sensor, the sensor
    /// name, and the value written under valueC.
    /// </summary>
    internal sealed class TemperatureReading
    {
        public string Hardware;
        public string Name;
        public float Value;
    }

    /// <summary>
    /// Holds one voltage sample, written under valueV.
    /// </summary>
    internal sealed class VoltageReading
    {
        public string Hardware;
        public string Name;
        public float Value;
    }

    /// <summary>
    /// Holds one clock sample, written under valueM.
    /// </summary>
    internal sealed class ClockReading
    {
        public string Hardware;
        public string Name;
        public float Value;
    }

    internal static class Program
    {
        /// <summary>
        /// Escapes text for use inside a JSON string literal; null and empty both give an empty
        /// string. Characters at or above a space, including non-ASCII ones, pass through unchanged
        /// and are carried by the UTF-8 output encoding.
        /// </summary>
        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var escaped = new StringBuilder(value.Length + 8);
            foreach (var character in value)
            {
                switch (character)
                {
                    case '\\':
                        escaped.Append("\\\\");
                        break;
                    case '"':
                        escaped.Append("\\\"");
                        break;
                    case '\r':
                        escaped.Append("\\r");
                        break;
                    case '\n':
                        escaped.Append("\\n");
                        break;
                    case '\t':
                        escaped.Append("\\t");
                        break;
                    default:
                        if (character < ' ')
                            escaped.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            escaped.Append(character);
                        break;
                }
            }

            return escaped.ToString();
        }

        /// <summary>
        /// Walks the node and then its sub-hardware depth-first, adding parent sensors before child
        /// sensors, and records the name of the node that owns each sensor rather than the
        /// top-level CPU.
        /// </summary>
        private static void CollectCpuTemperatures(IHardware hardware, List<TemperatureReading> output)
        {
            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.SensorType != SensorType.Temperature || sensor.Value == null)
                    continue;

                // Skip "Distance to TjMax" values; they are not temperatures.
                if (sensor.Name.IndexOf("Distance to TjMax", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                var value = sensor.Value.Value;
                // Keeps only values strictly between -50 and 200, so 0 is kept but 200 is dropped.
                if (float.IsNaN(value) || float.IsInfinity(value) || value <= -50 || value >= 200)
                    continue;

                output.Add(new TemperatureReading
                {
                    Hardware = hardware.Name,
                    Name = sensor.Name,
                    Value = value
                });
            }

            foreach (var subHardware in hardware.SubHardware)
                CollectCpuTemperatures(subHardware, output);
        }

        /// <summary>
        /// Uses the same recursion and sorts each usable sensor into voltages when it lies strictly
        /// between 0 and 5, or clocks when it lies strictly between 0 and 20000. Other sensor types
        /// and out-of-range values are dropped, so a 12.1 reading is skipped while 1.35 is kept.
        /// </summary>
        private static void CollectBoardReadings(
            IHardware hardware,
            List<VoltageReading> voltages,
            List<ClockReading> clocks)
        {
            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.Value == null)
                    continue;

                var value = sensor.Value.Value;
                if (float.IsNaN(value) || float.IsInfinity(value))
                    continue;

                if (sensor.SensorType == SensorType.Voltage && value > 0 && value < 5)
                {
                    voltages.Add(new VoltageReading
                    {
                        Hardware = hardware.Name,
                        Name = sensor.Name,
                        Value = value
                    });
                }
                else if (sensor.SensorType == SensorType.Clock && value > 0 && value < 20000)
                {
                    clocks.Add(new ClockReading
                    {
                        Hardware = hardware.Name,
                        Name = sensor.Name,
                        Value = value
                    });
                }
            }

            foreach (var subHardware in hardware.SubHardware)
                CollectBoardReadings(subHardware, voltages, clocks);
        }

        /// <summary>
        /// Writes one JSON line with the arrays temperatures, voltages and clocks in that fixed
        /// order. The line is printed even when all three arrays are empty, and the return value
        /// tells Main whether any reading was found.
        /// </summary>
        private static bool WriteSnapshot(Computer computer)
        {
            computer.Accept(new UpdateVisitor());

            var temperatures = new List<TemperatureReading>();
            var voltages = new List<VoltageReading>();
            var clocks = new List<ClockReading>();
            foreach (var hardware in computer.Hardware)
            {
                // Only CPU nodes contribute temperatures. Motherboard and SuperIO nodes add just
                // voltages and clocks, and every other hardware type is skipped.
                if (hardware.HardwareType == HardwareType.Cpu)
                {
                    CollectCpuTemperatures(hardware, temperatures);
                    CollectBoardReadings(hardware, voltages, clocks);
                }
                else if (hardware.HardwareType == HardwareType.Motherboard ||
                         hardware.HardwareType == HardwareType.SuperIO)
                {
                    CollectBoardReadings(hardware, voltages, clocks);
                }
            }

            // The capacity is only a size estimate; the builder grows if it is exceeded.
            var output = new StringBuilder(
                512 + temperatures.Count * 96 + voltages.Count * 80 + clocks.Count * 80);
            output.Append("{\"ok\":true,\"source\":\"libre-hardware-monitor\",\"temperatures\":[");
            for (var index = 0; index < temperatures.Count; index++)
            {
                // A comma goes before every element except the first, so the array stays valid
                // JSON.
                if (index > 0)
                    output.Append(',');

                var reading = temperatures[index];
                output.Append("{\"hardware\":\"")
                    .Append(Escape(reading.Hardware))
                    .Append("\",\"name\":\"")
                    .Append(Escape(reading.Name))
                    .Append("\",\"valueC\":")
                    .Append(reading.Value.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append('}');
            }

            output.Append("],\"voltages\":[");
            for (var index = 0; index < voltages.Count; index++)
            {
                if (index > 0)
                    output.Append(',');

                // Voltages keep up to five decimals, so 1.234567 becomes 1.23457, while
                // temperatures and clocks keep three. The invariant culture makes the decimal
                // separator a period.
                var reading = voltages[index];
                output.Append("{\"hardware\":\"")
                    .Append(Escape(reading.Hardware))
                    .Append("\",\"name\":\"")
                    .Append(Escape(reading.Name))
                    .Append("\",\"valueV\":")
                    .Append(reading.Value.ToString("0.#####", CultureInfo.InvariantCulture))
                    .Append('}');
            }

            output.Append("],\"clocks\":[");
            for (var index = 0; index < clocks.Count; index++)
            {
                if (index > 0)
                    output.Append(',');

                var reading = clocks[index];
                output.Append("{\"hardware\":\"")
                    .Append(Escape(reading.Hardware))
                    .Append("\",\"name\":\"")
                    .Append(Escape(reading.Name))
                    .Append("\",\"valueM\":")
                    .Append(reading.Value.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append('}');
            }

            output.Append("]}");
            Console.WriteLine(output.ToString());
            // Flushing pushes each line out at once to a process reading the pipe.
            Console.Out.Flush();
            return temperatures.Count + voltages.Count + clocks.Count > 0;
        }

        /// <summary>
        /// Uses the same envelope with ok false and empty arrays, so a consumer can parse both
        /// kinds of line alike; the message is the exception type name and its message.
        /// </summary>
        private static void WriteError(Exception error)
        {
            var message = error.GetType().Name + ": " + error.Message;
            Console.WriteLine("{\"ok\":false,\"source\":\"libre-hardware-monitor\",\"error\":\"" +
                              Escape(message) + "\",\"temperatures\":[],\"voltages\":[],\"clocks\":[]}");
            Console.Out.Flush();
        }

        public static int Main(string[] args)
        {
            // UTF-8 without a byte order mark keeps the first JSON line free of extra leading
            // bytes.
            Console.OutputEncoding = new UTF8Encoding(false);
            // The flag may appear anywhere in the arguments but must match exactly, including
            // case.
            var once = Array.IndexOf(args, "--once") >= 0;
            Computer computer = null;
            // Counts snapshots in a row that found no readings; snapshots that throw leave it
            // unchanged.
            var consecutiveEmpty = 0;
            try
            {
                computer = new Computer
                {
                    IsCpuEnabled = true,
                    IsMotherboardEnabled = true
                };
                computer.Open();

                do
                {
                    try
                    {
                        if (WriteSnapshot(computer))
                            consecutiveEmpty = 0;
                        else
                            consecutiveEmpty++;
                    }
                    catch (Exception error)
                    {
                        WriteError(error);
                    }

                    if (!once)
                    {
                        // The pause comes after the snapshot, so the period is one second plus the
                        // snapshot's own time.
                        System.Threading.Thread.Sleep(1000);
                        // Reopen the hardware monitor after several consecutive snapshots
                        // without any readings.
                        if (consecutiveEmpty >= 5)
                        {
                            // After five empty snapshots in a row, the old instance is closed
                            // before a new one is created and opened. Resetting the counter gives
                            // the new instance another five snapshots.
                            computer.Close();
                            computer = new Computer
                            {
                                IsCpuEnabled = true,
                                IsMotherboardEnabled = true
                            };
                            computer.Open();
                            consecutiveEmpty = 0;
                        }
                    }
                }
                while (!once);

                // Reached only with --once, because otherwise the loop never exits normally.
                return 0;
            }
            catch (Exception error)
            {
                WriteError(error);
                return 1;
            }
            finally
            {
                // Close is skipped when construction threw and computer is still null.
                computer?.Close();
            }
        }
    }
}
