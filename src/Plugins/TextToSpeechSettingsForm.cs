/*
 * Lets the user edit speech settings on a working copy of a TextToSpeechConfig. The constructor
 * copies the source, fills the voice lists, clamps stored numbers into the slider ranges and
 * builds the layout. The caller reads Config afterwards; SaveConfig replaces it from the controls
 * only when OK is clicked. The test buttons hand the caller's callbacks a config built from the
 * current, unsaved control values, so a voice can be heard before saving.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PikiTTS.Plugins
{
    public sealed class TextToSpeechSettingsForm : Form
    {
        private readonly Func<string, string> text;
        /// <summary>
        /// Optional callbacks; when one is null, its test button stays disabled.
        /// </summary>
        private readonly Func<TextToSpeechConfig, Task>? testJapaneseVoice;
        private readonly Func<TextToSpeechConfig, Task>? testEnglishVoice;
        private readonly CheckBox enableJapaneseVoice = new CheckBox { AutoSize = true };
        private readonly CheckBox enableEnglishVoice = new CheckBox { AutoSize = true };
        private readonly ComboBox japaneseVoice = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox englishVoice = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Button testJapaneseButton = new Button { Width = 92 };
        private readonly Button testEnglishButton = new Button { Width = 92 };
        /// <summary>
        /// These ranges bound what the constructor and SaveConfig can put in Rate, Pitch and
        /// Volume: -10..10 for the first two and 0..100 for volume.
        /// </summary>
        private readonly TrackBar rate = new TrackBar { Dock = DockStyle.Fill, Minimum = -10, Maximum = 10, TickFrequency = 2 };
        private readonly TrackBar pitch = new TrackBar { Dock = DockStyle.Fill, Minimum = -10, Maximum = 10, TickFrequency = 2 };
        private readonly TrackBar volume = new TrackBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, TickFrequency = 10 };
        private readonly Label rateValue = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly Label pitchValue = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly Label volumeValue = new Label { AutoSize = true, Anchor = AnchorStyles.Left };

        public TextToSpeechSettingsForm(TextToSpeechConfig source, IReadOnlyList<string> japaneseVoices, IReadOnlyList<string> englishVoices, Func<string, string> text, Func<TextToSpeechConfig, Task>? testJapaneseVoice = null, Func<TextToSpeechConfig, Task>? testEnglishVoice = null)
        {
            this.text = text;
            this.testJapaneseVoice = testJapaneseVoice;
            this.testEnglishVoice = testEnglishVoice;
            // Editing a copy leaves the caller's object untouched, so Cancel discards edits and
            // Config keeps the copied values.
            Config = CopyConfig(source);
            Text = T("SettingsTitle");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(620, 420);
            MinimizeBox = false;
            japaneseVoice.Items.AddRange(ToObjectArray(japaneseVoices));
            englishVoice.Items.AddRange(ToObjectArray(englishVoices));
            // Items are added before selection because SelectItem only picks a value that is
            // already in the list.
            SelectItem(japaneseVoice, Config.JapaneseVoice);
            SelectItem(englishVoice, Config.EnglishVoice);
            enableJapaneseVoice.Checked = Config.EnableJapaneseVoice;
            enableEnglishVoice.Checked = Config.EnableEnglishVoice;
            // Clamping is needed because a TrackBar throws when Value is set outside
            // Minimum..Maximum; a stored Rate of 15 becomes 10 and a Volume of -5 becomes 0.
            rate.Value = Clamp(Config.Rate, -10, 10);
            pitch.Value = Clamp(Config.Pitch, -10, 10);
            volume.Value = Clamp(Config.Volume, 0, 100);
            enableJapaneseVoice.Text = T("EnableJapaneseVoice");
            enableEnglishVoice.Text = T("EnableEnglishVoice");
            testJapaneseButton.Text = T("TestJapaneseVoice");
            testEnglishButton.Text = T("TestEnglishVoice");
            // Runs once before the handlers are wired, so labels and button states are right on
            // first show; later value changes refresh them through the handlers below.
            UpdateSliderLabels();

            rate.ValueChanged += (_, _) => UpdateSliderLabels();
            pitch.ValueChanged += (_, _) => UpdateSliderLabels();
            volume.ValueChanged += (_, _) => UpdateSliderLabels();
            testJapaneseButton.Click += async (_, _) => await RunVoiceTestAsync(testJapaneseButton, testJapaneseVoice);
            testEnglishButton.Click += async (_, _) => await RunVoiceTestAsync(testEnglishButton, testEnglishVoice);
            Controls.Add(CreateLayout());
        }

        /// <summary>
        /// Starts as the copy made in the constructor and is replaced by a new object when OK is
        /// clicked.
        /// </summary>
        public TextToSpeechConfig Config { get; private set; }

        private Control CreateLayout()
        {
            // The tab area takes the remaining height, and a fixed 38-pixel row holds the buttons.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8), RowCount = 2, RowStyles = { new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.Absolute, 38) } };
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(new TabPage(T("VoiceTab")) { Controls = { CreateVoicePage() } });
            root.Controls.Add(tabs, 0, 0);

            // Right-to-left flow puts the first-added OK button at the right edge, with Cancel to
            // its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var ok = new Button { Text = "OK", Width = 86, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = T("Cancel"), Width = 86, DialogResult = DialogResult.Cancel };
            // Config is updated while the OK click is handled, so it is set by the time the caller
            // reads it after the form closes.
            ok.Click += (_, _) => SaveConfig();
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            root.Controls.Add(buttons, 0, 1);
            // Enter and Esc trigger OK and Cancel, so pressing Enter also saves.
            AcceptButton = ok;
            CancelButton = cancel;
            return root;
        }

        private Control CreateVoicePage()
        {
            // Four columns hold a 110-pixel label, a stretching control, a 96-pixel test button
            // and a 48-pixel value label; rows 0-1 are voices, rows 2-4 sliders and rows 5-6 the
            // enable check boxes.
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 4, RowCount = 7, ColumnStyles = { new ColumnStyle(SizeType.Absolute, 110), new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.Absolute, 96), new ColumnStyle(SizeType.Absolute, 48) } };
            AddField(page, T("JapaneseVoice"), japaneseVoice, testJapaneseButton, 0);
            AddField(page, T("EnglishVoice"), englishVoice, testEnglishButton, 1);
            AddSlider(page, T("Rate"), rate, rateValue, 2);
            AddSlider(page, T("Pitch"), pitch, pitchValue, 3);
            AddSlider(page, T("Volume"), volume, volumeValue, 4);
            // The check boxes start in column 1 and span the other three, lining up with the
            // controls above.
            page.Controls.Add(enableJapaneseVoice, 1, 5);
            page.SetColumnSpan(enableJapaneseVoice, 3);
            page.Controls.Add(enableEnglishVoice, 1, 6);
            page.SetColumnSpan(enableEnglishVoice, 3);
            return page;
        }

        private static void AddField(TableLayoutPanel layout, string label, Control control, Control button, int row)
        {
            // Each call appends one row style, so calls must come in row order for a style to land
            // on its row.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            layout.Controls.Add(control, 1, row);
            layout.Controls.Add(button, 2, row);
        }

        private static void AddSlider(TableLayoutPanel layout, string label, TrackBar slider, Label valueLabel, int row)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            layout.Controls.Add(slider, 1, row);
            // A slider has no test button, so it spans columns 1 and 2 and leaves column 3 for the
            // value label.
            layout.SetColumnSpan(slider, 2);
            layout.Controls.Add(valueLabel, 3, row);
        }

        private void SaveConfig()
        {
            // An empty voice list leaves SelectedItem null, so the name falls back to an empty
            // string.
            Config = new TextToSpeechConfig { JapaneseVoice = japaneseVoice.SelectedItem?.ToString() ?? string.Empty, EnglishVoice = englishVoice.SelectedItem?.ToString() ?? string.Empty, EnableJapaneseVoice = enableJapaneseVoice.Checked, EnableEnglishVoice = enableEnglishVoice.Checked, Rate = rate.Value, Pitch = pitch.Value, Volume = volume.Value, Dictionary = new List<TextReplacementRule>() };
        }
        private void UpdateSliderLabels()
        {
            rateValue.Text = rate.Value.ToString();
            pitchValue.Text = pitch.Value.ToString();
            volumeValue.Text = volume.Value.ToString();
            // Button states are recomputed on every slider change and depend only on whether a
            // callback was supplied.
            testJapaneseButton.Enabled = testJapaneseVoice != null;
            testEnglishButton.Enabled = testEnglishVoice != null;
        }

        private async Task RunVoiceTestAsync(Button button, Func<TextToSpeechConfig, Task>? testAction)
        {
            if (testAction == null)
            {
                return;
            }

            // Disabling the button during the await stops a second click from starting an
            // overlapping test; finally re-enables it even if the callback throws, and the
            // exception then reaches the async Click handler.
            button.Enabled = false;
            try
            {
                await testAction(BuildPreviewConfig());
            }
            finally
            {
                button.Enabled = true;
            }
        }

        /// <summary>
        /// Reads the controls directly, so a test uses unsaved edits while Config stays unchanged
        /// until OK.
        /// </summary>
        private TextToSpeechConfig BuildPreviewConfig()
        {
            return new TextToSpeechConfig
            {
                JapaneseVoice = japaneseVoice.SelectedItem?.ToString() ?? string.Empty,
                EnglishVoice = englishVoice.SelectedItem?.ToString() ?? string.Empty,
                EnableJapaneseVoice = enableJapaneseVoice.Checked,
                EnableEnglishVoice = enableEnglishVoice.Checked,
                Rate = rate.Value,
                Pitch = pitch.Value,
                Volume = volume.Value,
                Dictionary = new List<TextReplacementRule>()
            };
        }
        private static TextToSpeechConfig CopyConfig(TextToSpeechConfig source)
        {
            return new TextToSpeechConfig { JapaneseVoice = source.JapaneseVoice, EnglishVoice = source.EnglishVoice, EnableJapaneseVoice = source.EnableJapaneseVoice, EnableEnglishVoice = source.EnableEnglishVoice, Rate = source.Rate, Pitch = source.Pitch, Volume = source.Volume, Dictionary = new List<TextReplacementRule>() };
        }
        /// <summary>
        /// ComboBox.Items.AddRange takes object[], so the strings are copied one by one into a new
        /// array.
        /// </summary>
        private static object[] ToObjectArray(IReadOnlyList<string> values)
        {
            var result = new object[values.Count];
            for (var i = 0; i < values.Count; i++) {
                result[i] = values[i];
            }
            return result;
        }
        private static void SelectItem(ComboBox comboBox, string value)
        {
            // Contains uses string equality, so a saved name must match exactly; a blank or
            // unknown name falls back to the first voice, and an empty list leaves nothing
            // selected.
            if (!string.IsNullOrWhiteSpace(value) && comboBox.Items.Contains(value)) {
                comboBox.SelectedItem = value;
            } else if (comboBox.Items.Count > 0) {
                comboBox.SelectedIndex = 0;
            }
        }
        private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        private string T(string key) => text(key);
    }
}
