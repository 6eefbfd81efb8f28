/*
 * Form shell that saves the device and input names when it closes and holds the small types used
 * for the status lights.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;

namespace RenreNor
{
    public partial class MainForm : Form
    {
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Names are saved before the base handler runs, so this happens even if a handler
            // cancels the close.
            SaveNames();
            scanCts?.Cancel();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Both maps are keyed by device number; each input name array holds that device's inputs
        /// in order.
        /// </summary>
        private class SavedNames
        {
            public Dictionary<int, string>? DeviceNames { get; set; }
            public Dictionary<int, string[]>? InputNames { get; set; }
        }

        private class FetchResult
        {
            public int Index;
            public string Url = "";
            public Dictionary<string, string> Variables = new();
            public string? Error;
        }

        /// <summary>
        /// Groups one status light with its name label and rename button.
        /// </summary>
        private class InputLed
        {
            public Panel Led = null!;
            public Label NameLabel = null!;
            public Button RenameButton = null!;
        }
    }
}
