/*
 * Drives MainForm through its real controls on one shared UI thread. Each test hands a lambda to
 * OnUi, which queues it to that thread, builds and shows a fresh form, runs the body, then
 * rethrows any failure on the test thread. The constructor runs before every test and resets the
 * files the form and the device scan read. Helpers find cards, lamps and labels by walking the
 * control tree, WaitFor pumps messages while polling, and RenameWith answers the InputDialog from
 * a timer because clicking the button blocks until the dialog closes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RenreNor.Tests;

public class MainFormTests
{
    /// <summary>
    /// The tests expect MainForm to load and save its names at this path, beside the test binaries.
    /// </summary>
    private static readonly string NamesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "isimler.json");

    public MainFormTests()
    {
        // Reading Url forces StandIn's static constructor, so the HTTP server and RENRENOR_URLS
        // exist before any MainForm is built.
        _ = StandIn.Url;
        // Each test starts with no saved names; File.Delete does nothing when the file is absent.
        File.Delete(NamesFile);
        // The scan test deletes "p" to make the second device stop answering, so it is rewritten
        // before every test.
        File.WriteAllText(Path.Combine(StandIn.Folder, "p"), "var PABIN = 00000001;");
    }

    /// <summary>
    /// One STA thread with a WinForms message context serves every test, as the program's UI
    /// thread would; Mono posts async continuations to the thread that first made that context.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    /// <summary>
    /// The thread is a background thread, so the endless queue loop never keeps the test process
    /// alive.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // The context is set before any queued work runs, so awaits inside MainForm resume on
            // this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Blocks until work arrives and runs the actions one at a time, in order, so two forms
            // never run at once.
            foreach (var item in work.GetConsumingEnumerable()) item();
        }) { IsBackground = true };
        // The apartment state has to be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    private static void OnUi(Action<MainForm> body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try
            {
                // The form is disposed when the body ends, whether or not it throws.
                using var form = new MainForm();
                form.Show();
                body(form);
            }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        });
        // The test thread waits here; a caught exception, such as a failed Assert, is rethrown so
        // xUnit reports it.
        done.Wait();
        if (error != null) throw error;
    }

    /// <summary>
    /// Polls for up to 15 seconds. DoEvents lets timer ticks and posted continuations run, since
    /// this thread is the UI thread the body is blocking. The last Assert checks once more, so a
    /// timeout fails the test.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed < TimeSpan.FromSeconds(15))
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    /// <summary>
    /// Depth-first over every nested control, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static GroupBox[] Cards(MainForm form) => All(form).OfType<GroupBox>().ToArray();
    /// <summary>
    /// Lamps are told apart from other panels only by their 12-pixel width.
    /// </summary>
    private static Panel[] Lamps(GroupBox card) => All(card).OfType<Panel>().Where(p => p.Width == 12).ToArray();
    private static Label[] InputLabels(GroupBox card) => All(card).OfType<Label>().ToArray();
    private static Button StartButton(MainForm form) => All(form).OfType<Button>().Single(b => b.Text is "BAŞLAT" or "DURDUR");

    /// <summary>
    /// Clicks the button and answers the dialog it opens with the given text.
    /// </summary>
    private static void RenameWith(Button button, string text)
    {
        // The modal dialog's own message loop keeps ticking this timer while PerformClick below is
        // blocked, and the first tick that finds the dialog stops it.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, __) =>
        {
            var dialog = Application.OpenForms.OfType<InputDialog>().FirstOrDefault();
            if (dialog == null) return;
            timer.Stop();
            dialog.Controls.OfType<TextBox>().Single().Text = text;
            ((Button)dialog.AcceptButton).PerformClick();
        };
        timer.Start();
        button.PerformClick();
        timer.Dispose();
    }

    [Fact]
    public void OpensOneCardPerDeviceWith24NamedLamps()
    {
        OnUi(form =>
        {
            var cards = Cards(form);
            // Cards follow the order of RENRENOR_URLS, and each title is the name, three spaces
            // and the URL.
            Assert.Equal(new[] { $"CİHAZ 01   {StandIn.Url}/s", $"CİHAZ 02   {StandIn.Url}/p" }, cards.Select(c => c.Text));
            Assert.All(cards, card => Assert.Equal(24, Lamps(card).Length));
            Assert.Equal(Enumerable.Range(1, 24).Select(i => $"GİRİŞ-{i}"), InputLabels(cards[1]).Select(l => l.Text));
            Assert.Equal("BAŞLAT", StartButton(form).Text);
        });
    }

    [Fact]
    public void ScanLightsBitsRightToLeftKeepsMissingGroupsAndBlanksDeviceThatStopsAnswering()
    {
        OnUi(form =>
        {
            var cards = Cards(form);
            StartButton(form).PerformClick();
            Assert.Equal("DURDUR", StartButton(form).Text);

            // Lamp positions are 1-based.
            var red = new Func<GroupBox, int[]>(card => Lamps(card).Select((l, i) => (l, i)).Where(x => x.l.BackColor == Color.Red).Select(x => x.i + 1).ToArray());
            // Waits until both devices have lit something, then checks the exact sets. Going by
            // the s groups the device fetcher prints, PBBIN 00000101 lights 1 and 3 (read right to
            // left), PDBIN 10000000 lights 16 and PABIN 00000011 lights 17 and 18. The "p" reply
            // has only PABIN = 00000001, so lamp 17 is its only lit lamp.
            WaitFor(() => red(cards[0]).Length > 0 && red(cards[1]).Length > 0);
            Assert.Equal(new[] { 1, 3, 16, 17, 18 }, red(cards[0]));
            Assert.Equal(new[] { 17 }, red(cards[1]));

            // The server now errors on /p: device 2 must go fully dark while device 1 keeps its
            // lamps.
            File.Delete(Path.Combine(StandIn.Folder, "p"));
            WaitFor(() => red(cards[1]).Length == 0);
            Assert.Equal(new[] { 1, 3, 16, 17, 18 }, red(cards[0]));

            StartButton(form).PerformClick();
            Assert.Equal("BAŞLAT", StartButton(form).Text);

            // Started again before the stopped loop has unwound: the new scan stays running.
            StartButton(form).PerformClick();
            // Pumps messages for a second so the stopped loop can unwind, then checks that it did
            // not also end the new scan.
            var watch = Stopwatch.StartNew();
            WaitFor(() => watch.ElapsedMilliseconds > 1000);
            Assert.Equal("DURDUR", StartButton(form).Text);
            StartButton(form).PerformClick();
        });
    }

    [Fact]
    public void RenamesDeviceAndHoveredInputAndSavesBoth()
    {
        OnUi(form =>
        {
            var card = Cards(form)[1];
            RenameWith(card.Controls.OfType<Button>().Single(), "  Pres 2 ");
            Assert.Equal($"Pres 2   {StandIn.Url}/p", card.Text);

            // The fifth input's pencil sits in the label's parent and stays hidden until the label
            // is hovered.
            var label = InputLabels(card)[4];
            var pencil = label.Parent.Controls.OfType<Button>().Single();
            Assert.False(pencil.Visible);
            // OnMouseEnter is protected, so hover is raised through reflection instead of a real
            // mouse.
            typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(label, new object[] { EventArgs.Empty });
            Assert.True(pencil.Visible);
            RenameWith(pencil, "Kapı");
            Assert.Equal("Kapı", label.Text);

            string saved = File.ReadAllText(NamesFile);
            Assert.Contains("Pres 2", saved);
            Assert.Contains("Kap\\u0131", saved);
        });
    }

    [Fact]
    public void LoadsSavedNamesSkippingBlankAndUnknownAndSavesOnCloseStoppingTheScan()
    {
        // Device 2's blank name and the unknown device 9 must be ignored, and device 2's empty
        // second input name keeps its default label.
        File.WriteAllText(NamesFile, "{\"DeviceNames\":{\"1\":\"Hat A\",\"2\":\" \",\"9\":\"Yok\"},\"InputNames\":{\"2\":[\"Sensör\",\"\"],\"9\":[\"x\"]}}");
        OnUi(form =>
        {
            var cards = Cards(form);
            Assert.Equal(new[] { $"Hat A   {StandIn.Url}/s", $"CİHAZ 02   {StandIn.Url}/p" }, cards.Select(c => c.Text));
            Assert.Equal(new[] { "Sensör", "GİRİŞ-2" }, InputLabels(cards[1]).Take(2).Select(l => l.Text));

            // With the file gone, finding it again after Close shows that closing saves the names.
            File.Delete(NamesFile);
            var start = StartButton(form);
            start.PerformClick();
            form.Close();
            // Closing during a scan must return the button to BAŞLAT.
            WaitFor(() => start.Text == "BAŞLAT");
            Assert.Contains("Hat A", File.ReadAllText(NamesFile));
        });
    }
}
