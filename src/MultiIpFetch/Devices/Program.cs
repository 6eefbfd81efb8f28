/*
 * Polls a list of HTTP endpoints one after another and prints four named bit-string variables
 * found in each response body. FetchOneAsync wraps each request in a FetchResult that carries
 * either the parsed variables or an error text. Main prints that result before moving on, pausing
 * briefly between requests. The URL list comes from a comma-separated environment variable, or
 * from the built-in list when the variable is unset.
 */
using System.Text.RegularExpressions;

namespace MultiIpFetch;

internal class Program
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan RequestGap = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// Captures assignments such as "var PBBIN = 00101100;" as name PBBIN and value 00101100; a
    /// value holding any digit other than 0 or 1 does not match at all.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"var\s+([A-Za-z0-9_]+)\s*=\s*([01]+)\s*;",
        RegexOptions.Compiled);

    private static readonly string[] VarNames = { "PBBIN", "PDBIN", "PABIN", "PEBIN" };

    /// <summary>
    /// Split does not trim, so spaces around the commas stay part of each URL.
    /// </summary>
    private static readonly List<string> IpList = Environment.GetEnvironmentVariable("RENRENOR_URLS")?.Split(',').ToList() ?? new()
    {
        "http://10.220.125.191:3000/s",
        "http://10.220.125.192:3000/s",
        "http://10.220.125.193:3000/s",
        "http://10.220.125.191:3000/s",
        "http://10.220.125.192:3000/s",
        "http://10.220.125.193:3000/s",
        "http://10.220.125.191:3000/s",
        "http://10.220.125.192:3000/s",
        "http://10.220.125.193:3000/s",
        "http://10.220.125.191:3000/s",
        "http://10.220.125.192:3000/s",
        "http://10.220.125.193:3000/s",
        "http://10.220.125.191:3000/s",
        "http://10.220.125.192:3000/s",
        "http://10.220.125.193:3000/s",
    };

    private static readonly HttpClient Client = new();

    private class FetchResult
    {
        public int Index;
        public string Url;
        public Dictionary<string, string> Variables;   // PBBIN / PDBIN / PABIN / PEBIN
        public string Error;
    }

    private static async Task<FetchResult> FetchOneAsync(int index, string url)
    {
        var result = new FetchResult { Index = index, Url = url };

        try
        {
            using var cts = new CancellationTokenSource(Timeout);
            using var response = await Client.GetAsync(url, cts.Token);
            response.EnsureSuccessStatusCode();
            string body = await response.Content.ReadAsStringAsync();

            var variables = new Dictionary<string, string>();
            // If the body assigns the same name twice, the later match overwrites the earlier one.
            foreach (Match m in Pattern.Matches(body))
                variables[m.Groups[1].Value] = m.Groups[2].Value;
            result.Variables = variables;
        }
        catch (Exception ex) when (ex is TaskCanceledException or HttpRequestException)
        {
            result.Error = ex is TaskCanceledException ? "timed out" : ex.Message;
        }

        return result;
    }

    private static async Task Main(string[] args)
    {
        Console.WriteLine(new string('=', 70));

        for (int i = 0; i < IpList.Count; i++)
        {
            var result = await FetchOneAsync(i + 1, IpList[i]);

            // D2 pads the index to two digits, so device 3 prints as [03].
            Console.WriteLine($"[{result.Index:D2}] {result.Url}");
            if (result.Error != null)
            {
                Console.WriteLine("     HATA: " + result.Error);
            }
            else
            {
                foreach (string name in VarNames)
                {
                    // Error is null only when the try block finished, so Variables has been set
                    // here.
                    string value = result.Variables.TryGetValue(name, out string v) ? v : "BULUNAMADI";
                    Console.WriteLine($"     {name,-7}: {value}");
                }
            }
            Console.WriteLine(new string('-', 70));

            // No pause follows the last URL.
            if (i < IpList.Count - 1)
                await Task.Delay(RequestGap);
        }
    }
}
