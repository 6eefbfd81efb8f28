using Xunit;

namespace RenreNor.Tests;

public class MultiIpFetchTests
{
    /// <summary>
    /// A GUID keeps every call's folder apart, so no test sees another's config or merge.json.
    /// </summary>
    private static string NewWorkDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "renrenor-fetch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void MergeFetcherMergesTrimmedVariablesOfAllUrlsInOrderIntoMergeJson()
    {
        string dir = NewWorkDir();
        // The blank line must be skipped and the failing third URL reported without stopping the
        // merge.
        File.WriteAllText(Path.Combine(dir, "multiipfetch_config.json"), $"{StandIn.Url}/v1\n\n{StandIn.Url}/v2\nhttp://127.0.0.1:1/x\n");

        string output = StandIn.RunFetch("Merge", dir);

        string merged = File.ReadAllText(Path.Combine(dir, "merge.json"));
        // Keys keep their first-seen order across v1 then v2, values are trimmed, and a yyyy-MM-dd
        // HH:mm:ss time entry comes last.
        Assert.Matches("^\\{\"temp\":\"21.5\",\"mode\":\"auto\",\"door\":\"open\",\"count\":\"7\",\"time\":\"\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d\"\\}$", merged);
        Assert.Contains(merged, output);
        Assert.Contains("[http://127.0.0.1:1/x] ", output);
    }

    [Fact]
    public void MergeFetcherWritesSampleConfigFirstThenStopsOnEmptyConfigOrNoVariables()
    {
        string dir = NewWorkDir();
        string config = Path.Combine(dir, "multiipfetch_config.json");

        // The first run, with no config, writes a sample config and prints its message.
        Assert.Contains("已创建配置文件", StandIn.RunFetch("Merge", dir));
        Assert.Contains("data/yourfile.bin", File.ReadAllText(config));

        File.WriteAllText(config, "  \n");
        Assert.Contains("未找到任何URL", StandIn.RunFetch("Merge", dir));

        // A reply with no {key:value} text must stop the run before merge.json is written.
        File.WriteAllText(config, $"{StandIn.Url}/s\n");
        Assert.Contains("未解析到任何 {key:value} 变量", StandIn.RunFetch("Merge", dir));
        Assert.False(File.Exists(Path.Combine(dir, "merge.json")));
    }

    [Fact]
    public void DeviceFetcherPrintsBitsInListOrderWithPlaceholderAndError()
    {
        // List order gives the [01]..[03] numbering. v1 has none of the four groups, so each
        // prints BULUNAMADI, and the unreachable URL prints its header and then a HATA line.
        string output = StandIn.RunFetch("Devices", NewWorkDir(), $"{StandIn.Url}/s,{StandIn.Url}/v1,http://127.0.0.1:1/s");

        // Drops blank lines and the = and - rule lines.
        var lines = output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("=") && !l.StartsWith("-")).ToArray();
        Assert.Equal(new[]
        {
            $"[01] {StandIn.Url}/s", "PBBIN  : 00000101", "PDBIN  : 10000000", "PABIN  : 00000011", "PEBIN  : 11110000",
            $"[02] {StandIn.Url}/v1", "PBBIN  : BULUNAMADI", "PDBIN  : BULUNAMADI", "PABIN  : BULUNAMADI", "PEBIN  : BULUNAMADI",
            "[03] http://127.0.0.1:1/s",
        }, lines.Take(11));
        Assert.StartsWith("HATA: ", lines[11]);
    }
}
