/*
 * Checks the text-to-speech plugin by reading back the SSML and WAV files it writes into a
 * per-test folder named by PIKITTS_SPEECH_DIR. Each test starts from a reset config with the
 * plugin enabled. Speak runs comments through a fresh PluginManager and turns every SSML file so
 * far into "voice text" strings, and InDialog opens the plugin's settings dialog and drives it
 * from a timer. Plugin settings are written and read back through JsonConfigStore at ConfigPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PikiTTS.Forms;
using PikiTTS.Models;
using PikiTTS.Plugins;
using PikiTTS.Services;
using Xunit;

namespace PikiTTS.Tests;

/// <summary>
/// Speech is observed in the files the System.Speech stand-in writes, one SSML and WAV pair an
/// utterance.
/// </summary>
public class SpeechTests
{
    private static readonly string ConfigPath = Path.Combine(AppPaths.PluginConfigRoot, "text-to-speech.json");
    /// <summary>
    /// The folder may not exist before the first utterance, which is why every check tests for it
    /// first.
    /// </summary>
    private readonly string speechDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public SpeechTests()
    {
        TestSupport.Reset(new AppConfig { PluginEnabled = { ["text-to-speech"] = true } });
        // Set after Reset, so the plugin writes into this test's own folder.
        Environment.SetEnvironmentVariable("PIKITTS_SPEECH_DIR", speechDir);
    }

    [Fact]
    public void EachCommentIsSpokenOnceWithItsLanguagesVoiceInOrder()
    {
        new JsonConfigStore<TextToSpeechConfig>(ConfigPath).Save(new TextToSpeechConfig { JapaneseVoice = "Japanese", EnglishVoice = "English_(America)" });
        // Japanese text gets the Japanese voice and English text the English one, each comment
        // spoken once and in order.
        Assert.Equal(new[] { "Japanese こんにちは", "English_(America) hello", "Japanese 世界" }, Speak(3, "こんにちは", "hello", "世界"));
        new JsonConfigStore<TextToSpeechConfig>(ConfigPath).Save(new TextToSpeechConfig { EnableEnglishVoice = false });
        // Speak returns every utterance so far, so the first three come back again. With English
        // disabled, "hello again" is not spoken, and with no voice name saved the Japanese line
        // falls back to the ja-JP language tag.
        Assert.Equal(new[] { "Japanese こんにちは", "English_(America) hello", "Japanese 世界", "ja-JP さようなら" }, Speak(1, "hello again", "さようなら"));
    }

    [Fact]
    public void TheDefaultDictionaryApplies()
    {
        // A run of w after Japanese text and the digits 888 are rewritten into Japanese, while a
        // lone w is left alone and spoken as English.
        Assert.Equal(new[] { "ja-JP すごいわらわら", "ja-JP パチパチパチ", "en-US w" }, Speak(3, "すごいwwww", "888", "w"));
    }

    [Fact]
    public void RulesApplyInOrderWithTheirOwnCase()
    {
        new JsonConfigStore<TextToSpeechConfig>(ConfigPath).Save(new TextToSpeechConfig
        {
            Dictionary =
            {
                new TextReplacementRule { Pattern = "abc", Replacement = "x" },
                new TextReplacementRule { Pattern = "x", Replacement = "ｶﾅ", IgnoreCase = false },
                new TextReplacementRule { Pattern = "Q", Replacement = "z", IgnoreCase = false },
                new TextReplacementRule { Pattern = "q", Replacement = "z", Enabled = false }
            }
        });
        // Traced through the rules: "ABC q X" becomes "x q X" through the first rule, which has no
        // IgnoreCase override, and then "ｶﾅ q X" through the case-sensitive second rule, which
        // leaves the capital X alone. The third finds no capital Q, and the fourth is disabled.
        Assert.Equal(new[] { "ja-JP ｶﾅ q X" }, Speak(1, "ABC q X"));
    }

    [Fact]
    public void SettingsDialogTestsSavesAndCancels()
    {
        using MainForm main = new();
        main.Show();
        InDialog(main, dialog =>
        {
            Assert.Equal("読み上げの設定", dialog.Text);
            Assert.Contains("Japanese", TestSupport.All<ComboBox>(dialog).First().Items.Cast<string>());
            TrackBar[] sliders = TestSupport.All<TrackBar>(dialog).ToArray();
            // The three sliders are, in order, the saved Rate, Pitch and Volume.
            sliders[0].Value = 5;
            sliders[1].Value = -2;
            sliders[2].Value = 80;
            TestSupport.All<CheckBox>(dialog).Last().Checked = false;
            TestSupport.All<Button>(dialog).First(b => b.Text == "試聴").PerformClick();
            TestSupport.All<Button>(dialog).Single(b => b.Text == "OK").PerformClick();
        });
        // The preview button's sample must be the only utterance.
        Assert.True(TestSupport.WaitFor(() => Directory.Exists(speechDir) && Directory.GetFiles(speechDir, "*.wav").Length == 1));
        // The pitch slider at -2 shows up as -10% in the sample's SSML.
        Assert.Contains("pitch=\"-10%\">これは読み上げのテストです。", File.ReadAllText(Directory.GetFiles(speechDir, "*.ssml").Single()));
        InDialog(main, dialog =>
        {
            TestSupport.All<TrackBar>(dialog).First().Value = -3;
            // The value set before cancelling must not be saved.
            TestSupport.All<Button>(dialog).Single(b => b.Text == "キャンセル").PerformClick();
        });
        main.Close();
        TextToSpeechConfig saved = new JsonConfigStore<TextToSpeechConfig>(ConfigPath).Load();
        // The saved values are the ones accepted with OK, and the dictionary still holds its 4
        // rules.
        Assert.Equal(new object[] { 5, -2, 80, true, false, "Japanese", 4 }, new object[] { saved.Rate, saved.Pitch, saved.Volume, saved.EnableJapaneseVoice, saved.EnableEnglishVoice, saved.JapaneseVoice, saved.Dictionary.Count });
    }

    /// <summary>
    /// Opens the plugin's settings from the plugin manager's Settings button and acts on the
    /// dialog from inside its own message loop.
    /// </summary>
    private static void InDialog(MainForm main, Action<TextToSpeechSettingsForm> act)
    {
        using PluginManagerForm manager = new(main.PluginManager, main.PluginManager.LoadPlugins);
        manager.Show(main);
        CheckedListBox list = TestSupport.All<CheckedListBox>(manager).Single();
        // Selecting the text-to-speech row makes the Settings button act on that plugin.
        list.SelectedIndex = list.Items.Cast<PluginDescriptor>().ToList().FindIndex(p => p.Plugin.Id == "text-to-speech");
        using System.Windows.Forms.Timer timer = new() { Interval = 100 };
        // Timer ticks are handled by the dialog's own message loop, so the click below returns
        // only after act has closed the dialog.
        timer.Tick += (_, _) =>
        {
            TextToSpeechSettingsForm dialog = Application.OpenForms.OfType<TextToSpeechSettingsForm>().FirstOrDefault();
            if (dialog == null) return;
            // The timer is stopped before act so that act runs only once.
            timer.Stop();
            act(dialog);
        };
        timer.Start();
        TestSupport.All<Button>(manager).Single(b => b.Text == "設定").PerformClick();
        manager.Close();
    }

    /// <summary>
    /// Dispatches the comments through PluginManager and returns each utterance so far as its
    /// voice (or language) and text.
    /// </summary>
    private List<string> Speak(int expected, params string[] comments)
    {
        // Counting the existing WAV files lets a second call wait only for its own new utterances.
        int before = Directory.Exists(speechDir) ? Directory.GetFiles(speechDir, "*.wav").Length : 0;
        using (PluginManager manager = new(new JsonConfigStore<AppConfig>(AppPaths.AppConfigPath).Load(), new JsonConfigStore<AppConfig>(AppPaths.AppConfigPath), _ => { }, (_, _) => { }, () => false, (_, _) => Task.CompletedTask))
        {
            manager.LoadPlugins();
            foreach (string comment in comments) manager.EnqueueComment(new ChatComment(DateTimeOffset.Now, "Bob", comment, "{}"));
            // For example, with 3 files already there and 1 expected, this waits until there are
            // 4.
            Assert.True(TestSupport.WaitFor(() => Directory.Exists(speechDir) && Directory.GetFiles(speechDir, "*.wav").Length == before + expected));
            // The extra second gives any unexpected utterance time to appear, so that it would
            // show up in the result.
            Thread.Sleep(1000);
        }
        // Each entry uses the name of the first voice element if there is one, otherwise the
        // root's lang attribute, followed by all the text in the file.
        return Directory.GetFiles(speechDir, "*.ssml").OrderBy(f => f).Select(f => System.Xml.Linq.XElement.Load(f)).Select(speak =>
            (speak.Descendants().FirstOrDefault(e => e.Name.LocalName == "voice")?.Attribute("name")?.Value ?? speak.Attributes().Single(a => a.Name.LocalName == "lang").Value) + " " + speak.Value).ToList();
    }
}
