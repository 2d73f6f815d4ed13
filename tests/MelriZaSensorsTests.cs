/*
 * Runs MelriZaSensors.dll against a fake sysfs tree that each test builds in its own temporary
 * folder, passed to the program as SYSFS_ROOT, and parses the JSON snapshot lines it prints. The
 * tests add value files to pin which readings are kept, how they are named and scaled, and what a
 * failure or a chip appearing later does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

public sealed class MelriZaSensorsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh tree, and Dispose
    /// deletes it with everything written into it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("sysfs").FullName;
    private readonly Dictionary<string, string> environment;

    public MelriZaSensorsTests()
    {
        environment = new Dictionary<string, string> { ["SYSFS_ROOT"] = root };
    }

    public void Dispose() => Directory.Delete(root, true);

    private void CopyExampleTree()
    {
        var example = Child.Example("sysfs");
        foreach (var file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
            Write(Path.GetRelativePath(example, file), File.ReadAllText(file));
    }

    private void Write(string relativePath, string text)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Flattens one snapshot list into hardware/name=value strings so that names, values and order
    /// are checked in one comparison; for example, hardware CPU, name Tctl and valueC 54.25 become
    /// CPU/Tctl=54.25.
    /// </summary>
    private static string[] Readings(JsonElement snapshot, string list, string unit) =>
        snapshot.GetProperty(list).EnumerateArray()
            .Select(r => r.GetProperty("hardware").GetString() + "/" + r.GetProperty("name").GetString() + "=" + r.GetProperty(unit).GetDouble())
            .ToArray();

    private JsonElement Once()
    {
        var (code, output) = Child.Run("MelriZaSensors.dll", environment, "--once");
        Assert.Equal(0, code);
        // With --once, the program must print exactly one line and exit with code 0, even when the
        // snapshot failed.
        Assert.Single(output.Split('\n'));
        return JsonDocument.Parse(output).RootElement;
    }

    [Fact]
    public void OncePrintsOneSnapshotOfTemperaturesVoltagesAndClocks()
    {
        CopyExampleTree();
        var snapshot = Once();
        Assert.True(snapshot.GetProperty("ok").GetBoolean());
        Assert.Equal(new[] { "CPU/Tctl=54.25", "CPU/Tccd1=48.5" }, Readings(snapshot, "temperatures", "valueC"));
        Assert.Equal(new[] { "nct6799/Vcore=1.208", "nct6799/Voltage #1=3.304" }, Readings(snapshot, "voltages", "valueV"));
        Assert.Equal(new[] { "CPU/Core #1=4650", "CPU/Core #2=3825" }, Readings(snapshot, "clocks", "valueM"));
    }

    [Fact]
    public void ImplausibleAndNonTemperatureReadingsAreDropped()
    {
        CopyExampleTree();
        var cpuChip = "class/hwmon/hwmon0/";
        // The test expects this in-range reading to be dropped because of its label. The unlabeled
        // ones below are judged only by value after dividing by 1000: 200 and -50 °C go, while
        // 199.999 and -49 stay.
        Write(cpuChip + "temp4_label", "Distance to TjMax");
        Write(cpuChip + "temp4_input", "30000");
        Write(cpuChip + "temp5_input", "200000");
        Write(cpuChip + "temp6_input", "-50000");
        Write(cpuChip + "temp7_input", "199999");
        Write(cpuChip + "temp8_input", "-49000");
        Write(cpuChip + "in1_label", "SVI2 Core");
        Write(cpuChip + "in1_input", "1100");
        Write(cpuChip + "in2_input", "0");
        Write("class/hwmon/hwmon1/in3_input", "4999");
        // scaling_cur_freq is divided by 1000. So 20000000 gives 20000 MHz and is dropped, while
        // 19999000 gives 19999 and is kept as Core #4, because cpu3 is numbered from zero.
        Write("devices/system/cpu/cpu2/cpufreq/scaling_cur_freq", "20000000");
        Write("devices/system/cpu/cpu3/cpufreq/scaling_cur_freq", "19999000");

        var snapshot = Once();

        Assert.Equal(new[] { "CPU/Tctl=54.25", "CPU/Tccd1=48.5", "CPU/Temperature #7=199.999", "CPU/Temperature #8=-49" },
            Readings(snapshot, "temperatures", "valueC"));
        Assert.Equal(new[] { "CPU/SVI2 Core=1.1", "nct6799/Vcore=1.208", "nct6799/Voltage #1=3.304", "nct6799/Voltage #3=4.999" },
            Readings(snapshot, "voltages", "valueV"));
        Assert.Equal(new[] { "CPU/Core #1=4650", "CPU/Core #2=3825", "CPU/Core #4=19999" }, Readings(snapshot, "clocks", "valueM"));
    }

    [Fact]
    public void AFailingSnapshotPrintsTheErrorLineAndOnceStillExitsZero()
    {
        CopyExampleTree();
        // The stub's FileSensor parses this with float.Parse, which throws FormatException. The
        // test expects that type name to start the error text and the snapshot to carry no
        // readings.
        Write("class/hwmon/hwmon1/in0_input", "not a number");
        var snapshot = Once();
        Assert.False(snapshot.GetProperty("ok").GetBoolean());
        Assert.Equal("libre-hardware-monitor", snapshot.GetProperty("source").GetString());
        Assert.StartsWith("FormatException", snapshot.GetProperty("error").GetString());
        Assert.Empty(snapshot.GetProperty("temperatures").EnumerateArray());
    }

    [Fact]
    public async System.Threading.Tasks.Task WithoutOnceItPrintsEverySecondAndReopensAfterFiveEmptySnapshots()
    {
        using var process = Child.Start("MelriZaSensors.dll", environment);
        try
        {
            var lines = new List<string>();
            while (lines.Count < 10)
            {
                // Each read waits at most five seconds, so a program that stops printing fails the
                // test instead of hanging. The ten-line cap ends the loop if the chip never shows
                // up.
                var line = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
                lines.Add(line);
                if (lines.Count == 1)
                {
                    // These files are written only after the first line, so the Open behind that
                    // snapshot has already scanned the empty tree. The stub looks for hwmon
                    // folders only in Open.
                    Write("class/hwmon/hwmon0/name", "k10temp\n");
                    Write("class/hwmon/hwmon0/temp1_input", "41000\n");
                }
                if (JsonDocument.Parse(line).RootElement.GetProperty("temperatures").GetArrayLength() > 0) break;
            }
            // Five empty snapshots, then the reopen finds the chip that appeared after the first.
            Assert.Equal(6, lines.Count);
            Assert.Contains("\"name\":\"Temperature #1\",\"valueC\":41", lines[5]);
        }
        finally
        {
            process.Kill();
        }
    }
}
