/*
 * Speaks comments through one SpeechSynthesizer, with its settings kept as JSON in the host's
 * config folder under the plugin's Id. Initialize must run first, since it sets the host, the
 * store and the config that every other method reads. OnCommentAsync rewrites the text with the
 * enabled dictionary rules, picks the Japanese or English voice by script, and hands the text to
 * Speak. Speak builds SSML and chains it onto one shared task, so utterances play one at a time in
 * call order. The settings dialog's preview buttons use the same queue with the dialog's unsaved
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using PikiTTS.Models;
using PikiTTS.Services;

namespace PikiTTS.Plugins;

/// <summary>
/// Reads each comment aloud after its dictionary rules, with the Japanese voice when it is written
/// in Japanese script and the English voice otherwise.
/// </summary>
public sealed class TextToSpeechPlugin : ICommentPlugin
{
    /// <summary>
    /// A single character of hiragana, katakana, CJK ideographs or halfwidth katakana is enough:
    /// "hello 世界" counts as Japanese, while "hello" counts as English.
    /// </summary>
    private static readonly Regex JapaneseScript = new(@"[\p{IsHiragana}\p{IsKatakana}\p{IsCJKUnifiedIdeographs}\uFF66-\uFF9F]");
    private readonly SpeechSynthesizer synthesizer = new();
    private readonly object queueLock = new();
    /// <summary>
    /// This field is the tail of the speech queue; starting it as completed lets the first
    /// utterance run at once.
    /// </summary>
    private Task speechQueue = Task.CompletedTask;
    private IPluginHost host;
    private JsonConfigStore<TextToSpeechConfig> store;
    private TextToSpeechConfig config;

    public string Id => "text-to-speech";
    public string DisplayName => "Text to Speech";
    public string Description => "Reads comments aloud.";
    public bool HasSettings => true;

    public void Initialize(IPluginHost host)
    {
        this.host = host;
        string path = Path.Combine(host.ConfigDirectory, Id + ".json");
        store = new JsonConfigStore<TextToSpeechConfig>(path);
        // The defaults with the built-in rules are used only when no file exists. An existing file
        // goes through Load, which gives a plain new config for an unreadable one.
        config = File.Exists(path) ? store.Load() : new TextToSpeechConfig { Dictionary = TextReplacementRule.CreateDefaults() };
    }

    public Task OnCommentAsync(ChatComment comment, CancellationToken cancellationToken)
    {
        // Rules run in list order, each on the previous one's output, so with "a"→"b" followed by
        // "b"→"c", a comment "a" becomes "c". Patterns are regular expressions, and an invalid one
        // throws here, out of OnCommentAsync.
        string text = config.Dictionary.Where(r => r.Enabled).Aggregate(comment.Text, (current, rule) => Regex.Replace(current, rule.Pattern, rule.Replacement, rule.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));
        bool japanese = JapaneseScript.IsMatch(text);
        // The script is judged after the rules are applied, so a rule can move a comment from one
        // voice to the other. The returned task is already complete and does not wait for the
        // speech.
        if (japanese ? config.EnableJapaneseVoice : config.EnableEnglishVoice) Speak(text, config, japanese);
        return Task.CompletedTask;
    }

    /// <summary>
    /// OK saves the dialog's values with the plugin's own rules, since the dialog hands back an
    /// empty dictionary.
    /// </summary>
    public void ShowSettings(IWin32Window owner)
    {
        List<InstalledVoice> voices = synthesizer.GetInstalledVoices().ToList();
        // Voices are grouped by their culture's two-letter code, "ja" or "en".
        List<string> Names(string language) => voices.Where(v => v.VoiceInfo.Culture.TwoLetterISOLanguageName == language).Select(v => v.VoiceInfo.Name).ToList();
        // A plugin text that cannot be found shows its key.
        string T(string key) => host.GetPluginText(Id, key, key);
        using TextToSpeechSettingsForm form = new(config, Names("ja"), Names("en"), T, preview => Speak(T("JapaneseSample"), preview, true), preview => Speak(T("EnglishSample"), preview, false));
        if (form.ShowDialog(owner) != DialogResult.OK) return;
        // This line must read config.Dictionary before the next line replaces config.
        form.Config.Dictionary = config.Dictionary;
        config = form.Config;
        store.Save(config);
    }

    public void Dispose()
    {
        synthesizer.Dispose();
    }

    /// <summary>
    /// Queues the utterance behind the ones before it and returns when it has been spoken.
    /// </summary>
    private Task Speak(string text, TextToSpeechConfig settings, bool japanese)
    {
        XNamespace ns = "http://www.w3.org/2001/10/synthesis";
        string voice = japanese ? settings.JapaneseVoice : settings.EnglishVoice;
        // The pitch is a relative change of 5% a step.
        XElement body = new(ns + "prosody", new XAttribute("pitch", (settings.Pitch * 5).ToString("+0;-0;+0") + "%"), text);
        // The prosody element above gives a Pitch of 2 as "+10%", -3 as "-15%" and 0 as "+0%". A
        // voice name, when set, wraps the prosody in a voice element; an empty name leaves only
        // xml:lang to mark the language.
        if (voice.Length > 0) body = new XElement(ns + "voice", new XAttribute("name", voice), body);
        // XElement escapes the comment text, so characters such as < and & stay plain text in the
        // SSML.
        string ssml = new XElement(ns + "speak", new XAttribute("version", "1.0"), new XAttribute(XNamespace.Xml + "lang", japanese ? "ja-JP" : "en-US"), body).ToString(SaveOptions.DisableFormatting);
        // The lock stops two callers from chaining onto the same tail, which would let both
        // utterances run at once and leave one of them out of the queue.
        lock (queueLock)
        {
            // ContinueWith runs after the previous utterance whatever its outcome, on the thread
            // pool, and the returned tail completes once this utterance has been spoken.
            return speechQueue = speechQueue.ContinueWith(_ =>
            {
                // Errors are caught inside the continuation, so they go to the host's status and
                // the queue carries on.
                try
                {
                    // Rate and volume are set for each utterance because previews carry their own
                    // settings; a Rate of 15 becomes 10, and a Volume of -5 becomes 0.
                    synthesizer.Rate = Math.Max(-10, Math.Min(10, settings.Rate));
                    synthesizer.Volume = Math.Max(0, Math.Min(100, settings.Volume));
                    synthesizer.SpeakSsml(ssml);
                }
                catch (Exception ex) { host.SetStatus(DisplayName + ": " + ex.Message); }
            }, TaskScheduler.Default);
        }
    }
}
