/*
 * Runs ZenStatesBridge.dll against per-test copies of an example cpuinfo file and an smu.json
 * device file, named by CPUINFO_FILE and ZENSTATES_SMU_FILE, and checks the JSON state or error it
 * prints. Each write is checked both in its own output and in a following read. Refusals and
 * read-only commands must leave the device text exactly as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

public sealed class ZenStatesBridgeTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("bridge").FullName;
    private readonly Dictionary<string, string> environment;

    public ZenStatesBridgeTests()
    {
        File.Copy(Child.Example("cpuinfo"), Path.Combine(folder, "cpuinfo"));
        File.Copy(Child.Example("smu.json"), Path.Combine(folder, "smu.json"));
        environment = new Dictionary<string, string>
        {
            ["CPUINFO_FILE"] = Path.Combine(folder, "cpuinfo"),
            ["ZENSTATES_SMU_FILE"] = Path.Combine(folder, "smu.json")
        };
    }

    public void Dispose() => Directory.Delete(folder, true);

    private JsonElement Ok(params string[] args)
    {
        var (code, output) = Child.Run("ZenStatesBridge.dll", environment, args);
        // The output is used as the assertion message, so a nonzero exit shows the program's JSON
        // error.
        Assert.True(code == 0, output);
        var state = JsonDocument.Parse(output).RootElement;
        Assert.True(state.GetProperty("ok").GetBoolean());
        return state;
    }

    private static int[] Cores(JsonElement state, string member) =>
        state.GetProperty("cores").EnumerateArray().Select(c => c.GetProperty(member).GetInt32()).ToArray();

    /// <summary>The device file's text, or null when there is none.</summary>
    private string DeviceText()
    {
        var path = environment["ZENSTATES_SMU_FILE"];
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>
    /// Rewrites the file with ToJsonString, which can change its formatting. Any text to compare
    /// against later must therefore be read after the edit, as the refusal test does.
    /// </summary>
    private void EditDevice(Action<JsonNode> edit)
    {
        var device = JsonNode.Parse(DeviceText());
        edit(device);
        File.WriteAllText(environment["ZENSTATES_SMU_FILE"], device.ToJsonString());
    }

    [Fact]
    public void ProbeAndReadSkipFusedOffSlotsAndWriteNothing()
    {
        var before = DeviceText();
        foreach (var args in new[] { new string[0], new[] { "probe" }, new[] { "read" } })
        {
            var state = Ok(args);
            Assert.Equal("AMD Ryzen 9 7900X 12-Core Processor", state.GetProperty("cpuName").GetString());
            // The twelve logical cores sit in SMU slots 0 to 15, with 3, 4, 10 and 13 skipped and
            // six cores on each CCD. performanceRank does not follow logical order.
            Assert.Equal(new[] { 0, 1, 2, 5, 6, 7, 8, 9, 11, 12, 14, 15 }, Cores(state, "smuIndex"));
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 1 }, Cores(state, "ccd"));
            Assert.Equal(new[] { 1, 3, 2, 6, 4, 5, 8, 7, 10, 9, 12, 11 }, Cores(state, "performanceRank"));
            Assert.All(Cores(state, "co"), co => Assert.Equal(0, co));
            Assert.True(state.GetProperty("coSupported").GetBoolean());
            Assert.Equal(5600, state.GetProperty("fmaxMhz").GetInt32());
        }
        Assert.Equal(before, DeviceText());
    }

    [Fact]
    public void SetAllWritesEveryCore()
    {
        Assert.All(Cores(Ok("set-all", "-7"), "co"), co => Assert.Equal(-7, co));
        Assert.All(Cores(Ok("read"), "co"), co => Assert.Equal(-7, co));
    }

    [Fact]
    public void SetCoreWritesTheSmuSlotOfTheLogicalCore()
    {
        // Logical core 8 is the ninth entry of the slot list above, which is slot 11. That is why
        // psmMargins[11] must hold 12 while every other core stays 0.
        var expected = new[] { 0, 0, 0, 0, 0, 0, 0, 0, 12, 0, 0, 0 };
        Assert.Equal(expected, Cores(Ok("set-core", "8", "12"), "co"));
        Assert.Equal(expected, Cores(Ok("read"), "co"));
        Assert.Equal(12, JsonNode.Parse(DeviceText())["psmMargins"][11].GetValue<int>());
    }

    [Fact]
    public void SetProfileWritesOneValuePerCoreInLogicalOrder()
    {
        // The last value, 50, is accepted here, while the refusal cases expect 51 to be refused
        // both in a profile and for set-all.
        var profile = new[] { -1, -2, -3, -4, -5, -6, 1, 2, 3, 4, 5, 50 };
        Assert.Equal(profile, Cores(Ok("set-profile", string.Join(",", profile)), "co"));
        Assert.Equal(profile, Cores(Ok("read"), "co"));
    }

    [Fact]
    public void SetFmaxWritesTheBoostLimit()
    {
        Assert.Equal(5400, Ok("set-fmax", "5400").GetProperty("fmaxMhz").GetInt32());
        Assert.Equal(5400, Ok("read").GetProperty("fmaxMhz").GetInt32());
    }

    [Fact]
    public void ApuCoresAreAddressedByTheirFlatSmuIndex()
    {
        EditDevice(device =>
        {
            device["smu"]["SMU_TYPE"] = "TYPE_APU1";
            device["info"]["topology"]["ccds"] = 1;
            device["info"]["topology"]["physicalCores"] = 6;
        });
        var state = Ok("set-core", "4", "-9");
        // With one CCD of six cores, logical core 4 is expected at slot 6, the same slot it has in
        // the unedited twelve-core list.
        Assert.Equal(new[] { 0, 0, 0, 0, -9, 0 }, Cores(state, "co"));
        Assert.Equal(6, Cores(state, "smuIndex")[4]);
    }

    /// <summary>
    /// The values after errorCode collect into args. setup names a change made before the run, and
    /// an empty setup means none. Only the Intel case expects exit code 2.
    /// </summary>
    [Theory]
    [InlineData("intel", 2, "unsupported_vendor")]
    [InlineData("", 1, "smu_error", "set-all", "51")]
    [InlineData("", 1, "smu_error", "set-profile", "1,2,3")]
    [InlineData("", 1, "smu_error", "set-profile", "-1,-2,-3,-4,-5,-6,1,2,3,4,5,51")]
    [InlineData("", 1, "smu_error", "set-core", "12", "5")]
    [InlineData("", 1, "smu_error", "set-fmax", "999")]
    [InlineData("", 1, "smu_error", "undervolt", "5")]
    [InlineData("", 1, "smu_error", "set-all")]
    [InlineData("no-co", 1, "smu_error", "set-all", "-5")]
    [InlineData("no-device", 1, "smu_error", "read")]
    public void RefusalsPrintTheErrorAndLeaveTheDeviceAlone(string setup, int exitCode, string errorCode, params string[] args)
    {
        // No blank line follows this block. The cpuinfo stub still closes it because it appends an
        // empty line after the last line it reads.
        if (setup == "intel")
            File.WriteAllText(environment["CPUINFO_FILE"], "processor\t: 0\nvendor_id\t: GenuineIntel\nmodel name\t: Intel(R) Core(TM) i7-12700K\nphysical id\t: 0\n");
        if (setup == "no-co")
            EditDevice(device =>
            {
                // With both SetDldoPsmMargin message ids zeroed, set-all is expected to be refused
                // as smu_error.
                device["smu"]["Rsmu"]["SMU_MSG_SetDldoPsmMargin"] = 0;
                device["smu"]["Mp1Smu"]["SMU_MSG_SetDldoPsmMargin"] = 0;
            });
        // With the device file absent, DeviceText is null both before and after, so the final
        // check also proves that no file was created.
        if (setup == "no-device")
            environment["ZENSTATES_SMU_FILE"] = Path.Combine(folder, "missing.json");
        var before = DeviceText();

        var (code, output) = Child.Run("ZenStatesBridge.dll", environment, args);

        Assert.Equal(exitCode, code);
        var error = JsonDocument.Parse(output).RootElement;
        Assert.False(error.GetProperty("ok").GetBoolean());
        Assert.Equal(errorCode, error.GetProperty("errorCode").GetString());
        Assert.Equal(before, DeviceText());
    }
}
