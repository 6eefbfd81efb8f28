/*
 * Reads a list of URLs from a config file, fetches them all at once and merges the key:value
 * variables found in the replies into one timestamped JSON object, which it prints and writes to a
 * file. Main creates a sample config and stops if none exists, then starts one FetchAsync per URL.
 * FetchAsync decodes each reply and passes the text to ExtractVariables. Because FetchAsync turns
 * every failure into a FetchResult, the combined wait never throws for a single bad address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MultiIpFetch
{
    internal partial class Program
    {
        class FetchResult
        {
            public int Index;
            public string Url = "";
            public Dictionary<string, string> Variables = new();
            public string Error = "";
        }

        static async Task Main(string[] args)
        {
            const string cfgPath = "multiipfetch_config.json";
            if (!File.Exists(cfgPath))
            {
                // The first run only writes sample relative paths and exits, so the user edits the
                // file before any request is made.
                File.WriteAllText(cfgPath, "data/yourfile.bin\r\ndata/yourfile2.bin\r\ndata2/example.bin\r\n");
                Console.WriteLine($"已创建配置文件 {cfgPath}，请先填写地址后重启程序。");
                return;
            }

            var urls = new List<string>();
            foreach (var line in File.ReadAllLines(cfgPath))
            {
                var url = line.Trim();
                if (!string.IsNullOrWhiteSpace(url)) urls.Add(url);
            }
            if (urls.Count == 0)
            {
                Console.WriteLine($"{cfgPath} 中未找到任何URL，请填写后重启程序。");
                return;
            }

            // Indexes are one-based, so the first URL gets Index 1.
            var tasks = urls.Select((u, i) => FetchAsync(u, i + 1)).ToArray();
            // WhenAll returns results in the same order as the URLs, which fixes the order of keys
            // in the output.
            var results = await Task.WhenAll(tasks);
            foreach (var r in results)
            {
                if (!string.IsNullOrEmpty(r.Error)) Console.WriteLine(r.Error);
            }

            bool anyVariable = results.Any(r => r.Variables.Count > 0);
            // If no reply yields a variable, nothing is written, and an earlier merge.json stays
            // as it was.
            if (!anyVariable)
            {
                Console.WriteLine("未解析到任何 {key:value} 变量，保持空闲。");
                return;
            }

            var sb = new StringBuilder("{");
            foreach (var r in results)
            {
                // Keys are not merged, so a key found in two replies is written twice, the later
                // URL's value coming last.
                foreach (var kv in r.Variables)
                {
                    sb.Append($"\"{kv.Key}\":\"{kv.Value}\",");
                }
            }
            // The time member always closes the object, so every variable can be followed by a
            // comma; the doubled brace emits a literal closing brace.
            sb.Append($"\"time\":\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"}}");
            var json = sb.ToString();
            Console.WriteLine(json);

            const string outPath = "merge.json";
            File.WriteAllText(outPath, json);
            Console.WriteLine($"已写入 {outPath}");
        }

        static async Task<FetchResult> FetchAsync(string url, int index)
        {
            // One ten-second token covers both the request and reading the body.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                using var http = new HttpClient();
                using var resp = await http.GetAsync(url, cts.Token);
                string body;
                try
                {
                    var charSet = resp.Content.Headers.ContentType?.CharSet;
                    var bytes = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                    Encoding encoding = Encoding.UTF8;
                    if (!string.IsNullOrEmpty(charSet))
                    {
                        // An unknown charset name makes GetEncoding throw; that is swallowed and
                        // UTF-8 is kept.
                        try { encoding = Encoding.GetEncoding(charSet); } catch { }
                    }
                    body = encoding.GetString(bytes);
                }
                catch
                {
                    // If reading or decoding the bytes fails, the body is read again as a string
                    // with the same token.
                    body = await resp.Content.ReadAsStringAsync(cts.Token);
                }
                return new FetchResult { Index = index, Url = url, Variables = ExtractVariables(body) };
            }
            catch (OperationCanceledException)
            {
                // A timeout from the token surfaces here as a cancellation, not as a general
                // exception.
                return new FetchResult { Index = index, Url = url, Error = $"[{url}] 请求超时" };
            }
            catch (Exception ex)
            {
                return new FetchResult { Index = index, Url = url, Error = $"[{url}] {ex.Message}" };
            }
        }
    }
}
