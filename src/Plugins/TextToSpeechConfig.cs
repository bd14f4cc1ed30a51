/*
 * Describes speech settings: a voice name and an on/off switch per language, shared rate, pitch
 * and volume, and a list of regex replacement rules. CreateDefaults supplies four rules, each of
 * which swaps a run of three or more repeated characters for a fixed word.
 */
using System.Collections.Generic;

namespace PikiTTS.Plugins
{
    public sealed class TextToSpeechConfig
    {
        public string JapaneseVoice { get; set; } = string.Empty;
        public string EnglishVoice { get; set; } = string.Empty;
        public bool EnableJapaneseVoice { get; set; } = true;
        public bool EnableEnglishVoice { get; set; } = true;
        /// <summary>
        /// Rate and Pitch start at 0; the settings form edits them on -10..10 sliders and Volume on
        /// a 0..100 slider.
        /// </summary>
        public int Rate { get; set; }
        public int Pitch { get; set; }
        public int Volume { get; set; } = 100;
        public List<TextReplacementRule> Dictionary { get; set; } = new List<TextReplacementRule>();
    }

    public sealed class TextReplacementRule
    {
        public bool Enabled { get; set; } = true;
        public string Display => Pattern + " -> " + Replacement;
        public static List<TextReplacementRule> CreateDefaults()
        {
            // Each pattern needs three or more consecutive matches, so "888" is replaced and "88"
            // is not; in the third pattern the doubled backslash is the regex escape for one
            // literal backslash.
            return new List<TextReplacementRule>
            {
                new TextReplacementRule { Pattern = @"8{3,}", Replacement = "パチパチパチ" },
                new TextReplacementRule { Pattern = @"[wｗ]{3,}", Replacement = @"わらわら" },
                new TextReplacementRule { Pattern = @"[$\\￥¥]{3,}", Replacement = "おかね" },
                new TextReplacementRule { Pattern = @"[!！]{3,}", Replacement = "びっくり" },
            };
        }
        public string Pattern { get; set; } = string.Empty;
        public string Replacement { get; set; } = string.Empty;
        public bool IgnoreCase { get; set; } = true;
    }
}
