/*
 * Shows one card per URL in IpList, each with 24 inputs made of a name label, a small LED panel
 * and an initially hidden rename button, and polls the devices while a scan runs. The Start/Stop
 * button drives ScanLoopAsync, which fetches each URL in turn through FetchOneAsync and parses
 * bit-string variables from the body with a regex. UpdateDevice then paints the LEDs red for 1 and
 * white for 0, and a failed request paints the card white through SetDeviceOffline. Device and
 * input names are edited through Prompt dialogs, saved to a JSON file after each change and loaded
 * once when the cards are built.
 */
using System.Drawing;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenreNor;

public partial class MainForm : Form
{
    // --- 24 giriş bilgisi için ayarlanabilir değerler ---
    private const int ColumnsPerDevice = 24;   // Her cihazda küçük harici ledda gösterilecek adet
    private const int RowsPerColumn    = 1;    // Her sütundaki satır (giriş) sayısı

    /// <summary>
    /// Holds the source of the most recently started scan; the click handler compares against it to
    /// tell whether a finishing scan is still the current one.
    /// </summary>
    private CancellationTokenSource? scanCts;
    private bool running;

    private const int NameColWidth = 62;
    private const int LedColWidth = 16;
    private const int BtnColWidth = 22;
    private const int RowHeight = 20;
    /// <summary>
    /// 62 + 16 + 22 = 100 pixels per input column.
    /// </summary>
    private const int ColumnBlockWidth = NameColWidth + LedColWidth + BtnColWidth;

    private readonly Button startStopButton = new();
    private readonly FlowLayoutPanel devicePanel = new();
    /// <summary>
    /// All four dictionaries are keyed by the 1-based device number, so device 1 corresponds to
    /// IpList[0].
    /// </summary>
    private readonly Dictionary<int, InputLed[]> leds = new();
    private readonly Dictionary<int, string[]> inputNames = new();
    private readonly Dictionary<int, string> deviceNames = new();
    private readonly Dictionary<int, GroupBox> deviceGroups = new();

    public MainForm()
    {
        Text = "24 Giriş Durum Monitörü - Cihaz IP Numaralarını MainForm.cs dosyası satır 30'dan güncelleyiniz. Cihaz ve Giriş isimleri değiştirilebilir.";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 600);
        Size = new Size(1000, 700);
        Font = new Font("Segoe UI", 8f);
        BuildUi();
    }

    private void BuildUi()
    {
        var topPanel = new Panel { Dock = DockStyle.Top, Height = 55, Padding = new Padding(10) };
        startStopButton.Text = "BAŞLAT";
        startStopButton.Width = 110;
        startStopButton.Height = 32;
        startStopButton.Click += StartStopButton_Click;
        var title = new Label
        {
            Text = "24 Giriş Durum Monitörü - Cihaz IP Numaralarını MainForm.cs dosyası satır 30'dan güncelleyiniz. Cihaz ve Giriş isimleri değiştirilebilir.",
            AutoSize = true,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            Location = new Point(140, 14)
        };
        topPanel.Controls.Add(startStopButton);
        topPanel.Controls.Add(title);

        devicePanel.Dock = DockStyle.Fill;
        devicePanel.AutoScroll = true;
        devicePanel.Padding = new Padding(10);
        devicePanel.WrapContents = true;
        Controls.Add(devicePanel);
        // The fill panel is added before the top panel because docking is laid out in reverse
        // order of addition, so the top strip is placed first and the device area takes what
        // remains.
        Controls.Add(topPanel);

        for (int d = 1; d <= IpList.Count; d++)
            CreateDevicePanel(d);
        // Runs after every card exists, because saved names are applied only to devices already
        // present in the dictionaries.
        LoadSavedNames();
    }

    private void CreateDevicePanel(int deviceIndex)
    {
        // Each input column takes 100 pixels plus its 2 + 12 pixel margins, so 24 columns give 24
        // × 114 = 2736 pixels, and the group adds 20 more.
        int width = ColumnsPerDevice * (ColumnBlockWidth + 14);
        int height = RowsPerColumn * RowHeight;
        int cardHeight = height + 10;
        deviceNames[deviceIndex] = $"CİHAZ {deviceIndex:00}";
        var group = new GroupBox
        {
            Text = deviceNames[deviceIndex] + "   " + IpList[deviceIndex - 1],
            AutoSize = false,
            Width = width + RowHeight,
            Height = cardHeight + 34,
            Margin = new Padding(4),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold)
        };
        deviceGroups[deviceIndex] = group;

        // The device number in Tag is what RenameDevice_Click casts back to int.
        var deviceRename = new Button
        {
            Text = "✎",
            Width = RowHeight,
            Height = 18,
            Font = new Font("Segoe UI", 7f),
            Location = new Point(group.Width - 28, 2),
            Anchor = AnchorStyles.Right | AnchorStyles.Top,
            Tag = deviceIndex
        };
        deviceRename.Click += RenameDevice_Click;
        group.Controls.Add(deviceRename);
        deviceRename.BringToFront();

        var inputPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(6, 4, 6, 6)
        };

        var deviceLeds = new InputLed[ColumnsPerDevice];
        var names = new string[ColumnsPerDevice];
        for (int columnIndex = 0; columnIndex < ColumnsPerDevice; columnIndex++)
        {
            var column = new TableLayoutPanel
            {
                ColumnCount = 3,
                RowCount = 1,
                AutoSize = false,
                Width = ColumnBlockWidth,
                Height = RowHeight,
                Margin = new Padding(2, 0, 12, 0)
            };
            column.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, NameColWidth));
            column.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LedColWidth));
            column.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, BtnColWidth));
            for (int r = 0; r < RowsPerColumn; r++)
                column.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));

            for (int row = 0; row < RowsPerColumn; row++)
            {
                // With one row per column, localIndex equals columnIndex: column 5 gives index 5
                // and input number 6, so the arrays are 0-based while the numbers shown and stored
                // in Tags are 1-based.
                int localIndex = columnIndex * RowsPerColumn + row;
                int inputNumber = localIndex + 1;

                names[localIndex] = $"GİRİŞ-{inputNumber}";
                var nameLabel = new Label
                {
                    Text = names[localIndex],
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", 7.5f),
                    Cursor = Cursors.Hand,
                    Tag = (deviceIndex, inputNumber)
                };

                var led = new Panel
                {
                    Width = 12,
                    Height = 12,
                    BackColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle,
                    Anchor = AnchorStyles.None,
                    Margin = new Padding(2, 4, 2, 4),
                    Tag = (deviceIndex, inputNumber)
                };

                // Rename_Click reads the (device, input) tuple from Tag; the button stays hidden
                // until the pointer first enters the name label.
                var rename = new Button
                {
                    Text = "✎",
                    Width = RowHeight,
                    Height = 18,
                    Margin = new Padding(1, 1, 1, 1),
                    Font = new Font("Segoe UI", 7f),
                    Visible = false,
                    Tag = (deviceIndex, inputNumber)
                };

                nameLabel.MouseEnter += (_, __) => rename.Visible = true;
                rename.Click += Rename_Click;

                column.Controls.Add(nameLabel, 0, row);
                column.Controls.Add(led, 1, row);
                column.Controls.Add(rename, 2, row);
                deviceLeds[localIndex] = new InputLed { NameLabel = nameLabel, Led = led, RenameButton = rename };
            }
            inputPanel.Controls.Add(column);
        }
        leds[deviceIndex] = deviceLeds;
        inputNames[deviceIndex] = names;
        group.Controls.Add(inputPanel);

        devicePanel.Controls.Add(group);
    }

    private void RenameDevice_Click(object? sender, EventArgs e)
    {
        if (sender is not Button button) return;
        int device = (int)button.Tag!;
        string current = deviceNames[device];
        // A null return or a blank reply leaves the name unchanged; accepted text is trimmed
        // before it is stored and shown next to the device URL.
        string? next = Prompt.Show("Cihaz adı", "Yeni cihaz adı:", current);
        if (!string.IsNullOrWhiteSpace(next))
        {
            deviceNames[device] = next.Trim();
            if (deviceGroups.TryGetValue(device, out var group)) group.Text = next.Trim() + "   " + IpList[device - 1];
            // Every accepted rename rewrites the whole names file at once.
            SaveNames();
        }
    }

    private void Rename_Click(object? sender, EventArgs e)
    {
        if (sender is not Button button) return;
        var (device, input) = ((int, int))button.Tag!;
        // input is 1-based, hence the input - 1 index.
        string current = inputNames[device][input - 1];
        string? next = Prompt.Show("Giriş adı", "Yeni giriş adı:", current);
        if (!string.IsNullOrWhiteSpace(next))
        {
            inputNames[device][input - 1] = next.Trim();
            leds[device][input - 1].NameLabel.Text = next.Trim();
            SaveNames();
        }
    }

    /// <summary>
    /// Kept in the application's base directory, next to the executable.
    /// </summary>
    private static readonly string DataFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "isimler.json");

    /// <summary>
    /// A missing file leaves the defaults. Any read or parse exception is swallowed, so names
    /// applied before the failure remain and the rest keep their defaults.
    /// </summary>
    private void LoadSavedNames()
    {
        if (!System.IO.File.Exists(DataFilePath)) return;
        try
        {
            string json = System.IO.File.ReadAllText(DataFilePath);
            var data = JsonSerializer.Deserialize<SavedNames>(json);
            if (data == null) return;

            foreach (var (device, name) in data.DeviceNames)
            {
                // Entries with blank names, or for device numbers that have no card, are skipped.
                if (string.IsNullOrWhiteSpace(name) || !deviceGroups.TryGetValue(device, out var group)) continue;
                deviceNames[device] = name;
                group.Text = name + "   " + IpList[device - 1];
            }

            foreach (var (device, savedInputs) in data.InputNames)
            {
                if (!inputNames.TryGetValue(device, out var current) || !leds.TryGetValue(device, out var deviceLeds) || savedInputs == null) continue;
                // Copies only as many names as both arrays hold: 30 saved names fill the first 24
                // inputs, while 10 saved names leave inputs 11 to 24 at their defaults.
                for (int i = 0; i < current.Length && i < savedInputs.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(savedInputs[i])) continue;
                    current[i] = savedInputs[i];
                    deviceLeds[i].NameLabel.Text = savedInputs[i];
                }
            }
        }
        catch
        {
        }
    }

    private void SaveNames()
    {
        try
        {
            // New dictionaries are built for the snapshot, but they hold the same name arrays as
            // the form's own dictionary.
            var data = new SavedNames { DeviceNames = new Dictionary<int, string>(deviceNames), InputNames = new Dictionary<int, string[]>(inputNames) };
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(data, options);
            System.IO.File.WriteAllText(DataFilePath, json);
        }
        catch (Exception ex)
        {
            // A failed write only reports the message; the new name stays on screen.
            MessageBox.Show("İsimler kaydedilemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Toggles between scanning and idle. Stop cancels the token and resets the button at once,
    /// without waiting for the loop to unwind, so a new scan can start while the old one is still
    /// finishing.
    /// </summary>
    private async void StartStopButton_Click(object? sender, EventArgs e)
    {
        if (!running)
        {
            running = true;
            startStopButton.Text = "DURDUR";
            // The local copy lets the finally block check whether scanCts still belongs to this
            // scan.
            var cts = scanCts = new CancellationTokenSource();
            try
            {
                await ScanLoopAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // This runs when cancellation ends the loop and restores the idle state, unless a
                // newer scan has started since.
                if (scanCts == cts)
                {
                    running = false;
                    startStopButton.Text = "BAŞLAT";
                }
            }
        }
        else
        {
            scanCts?.Cancel();
            startStopButton.Text = "BAŞLAT";
            running = false;
        }
    }

    /// <summary>
    /// Visits every device in turn and starts over until the token is cancelled. Cancellation
    /// surfaces as OperationCanceledException from ThrowIfCancellationRequested, Task.Delay or
    /// FetchOneAsync. Because the loop is awaited from a click handler, its continuations resume on
    /// the UI thread, which lets UpdateDevice and SetDeviceOffline set control colours directly.
    /// </summary>
    private async Task ScanLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            for (int i = 0; i < IpList.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var result = await FetchOneAsync(i + 1, IpList[i], token);
                if (result.Error == null)
                    UpdateDevice(i + 1, result.Variables);
                else
                    SetDeviceOffline(i + 1);

                // There is no pause after the last device, so the next round begins immediately.
                if (i < IpList.Count - 1)
                    await Task.Delay(RequestGap, token);
            }
        }
    }

    /// <summary>
    /// Limits each request, covering both the response headers and the body read.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan RequestGap = TimeSpan.FromMilliseconds(10);
    private static readonly Regex Pattern = new(@"var\s+([A-Za-z0-9_]+)\s*=\s*([01]+)\s*;", RegexOptions.Compiled);
    /// <summary>
    /// The order sets the LED order: PBBIN fills LEDs 1-8, PDBIN 9-16 and PABIN 17-24 when each
    /// value has eight digits, so PEBIN is reached only if an earlier value is shorter.
    /// </summary>
    private static readonly string[] VarNames = { "PBBIN", "PDBIN", "PABIN", "PEBIN" };

    // Enter the device IP addresses here.
    private static readonly List<string> IpList = Environment.GetEnvironmentVariable("RENRENOR_URLS")?.Split(',').ToList() ?? new()
    {
        "http://10.220.125.155:250/s",
        "http://10.220.125.145:248/s",
        "http://10.220.125.155:250/s",
        "http://10.220.125.145:248/s",
        "http://10.220.125.155:250/s",
        "http://10.220.125.145:248/s",
        "http://10.220.125.155:250/s",
        "http://10.220.125.145:248/s",
        "http://10.220.125.155:250/s",
        "http://10.220.125.145:248/s",
        "http://10.220.125.155:250/s",
        "http://10.220.125.145:248/s",
        "http://10.220.125.155:250/s",
        "http://10.220.125.145:248/s",
        "http://10.220.125.155:250/s",
        "http://10.220.125.145:248/s",
    };

    private static readonly HttpClient Client = new();

    /// <summary>
    /// The linked source fires on either the caller's token or the 500 ms limit. The catch filter
    /// separates the two: a cancellation while the outer token is still live is reported as a
    /// timeout, while a Stop request lets the exception through to end the scan loop.
    /// </summary>
    private static async Task<FetchResult> FetchOneAsync(int index, string url, CancellationToken outerToken)
    {
        var result = new FetchResult { Index = index, Url = url };
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(outerToken);
            timeoutCts.CancelAfter(Timeout);
            using var response = await Client.GetAsync(url, timeoutCts.Token);
            response.EnsureSuccessStatusCode();
            string body = await response.Content.ReadAsStringAsync(timeoutCts.Token);
            foreach (Match m in Pattern.Matches(body))
                result.Variables[m.Groups[1].Value] = m.Groups[2].Value;
        }
        catch (OperationCanceledException) when (!outerToken.IsCancellationRequested)
        {
            result.Error = "timed out";
        }
        catch (HttpRequestException ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Reads each value right to left, using at most its first eight characters: "00000101" turns
    /// LED 1 red, LED 2 white, LED 3 red and the rest of that block white. A missing variable
    /// counts as eight zeros, and a shorter value such as "101" fills only three LEDs and shifts
    /// the following variables down.
    /// </summary>
    private void UpdateDevice(int deviceIndex, Dictionary<string, string> variables)
    {
        if (!leds.TryGetValue(deviceIndex, out var lampArray)) return;
        int filled = 0;
        foreach (string varName in VarNames)
        {
            if (!variables.TryGetValue(varName, out string? bits)) bits = "00000000";
            for (int i = Math.Min(bits.Length, 8) - 1; i >= 0 && filled < ColumnsPerDevice; i--)
            {
                bool on = bits[i] == '1';
                lampArray[filled].Led.BackColor = on ? Color.Red : Color.White;
                filled++;
            }
            // Stops once all 24 LEDs are assigned.
            if (filled >= ColumnsPerDevice) break;
        }
    }

    /// <summary>
    /// Every LED goes white, the same colour as an inactive input.
    /// </summary>
    private void SetDeviceOffline(int deviceIndex)
    {
        if (!leds.TryGetValue(deviceIndex, out var lampArray)) return;
        foreach (var lamp in lampArray)
            lamp.Led.BackColor = Color.White;
    }

    private void InitializeComponent() { }
}
