using System;
using System.Collections.Generic;
using System.Linq;

namespace PikiTTS.Services;

/// <summary>
/// The app's own texts; plugins bring theirs in their manifests.
/// </summary>
public static class LanguageCatalog
{
    public static IReadOnlyList<LanguageOption> Options { get; } = new[] { new LanguageOption("ja", "日本語"), new LanguageOption("en", "English") };

    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["ja"] = new()
        {
            ["Plugins"] = "プラグイン",
            ["Close"] = "閉じる",
            ["Rescan"] = "再読み込み",
            ["Folder"] = "フォルダー",
            ["Settings"] = "設定",
            ["PluginFolderHint"] = "プラグインがありません。Plugins フォルダーに追加してください。",
            ["Source"] = "場所",
            ["PluginLoadFailed"] = "プラグイン {0} を読み込めませんでした: {1}",
            ["Language"] = "言語",
        },
        ["en"] = new()
        {
            ["Plugins"] = "Plugins",
            ["Close"] = "Close",
            ["Rescan"] = "Rescan",
            ["Folder"] = "Folder",
            ["Settings"] = "Settings",
            ["PluginFolderHint"] = "No plugins are loaded. Add them to the Plugins folder.",
            ["Source"] = "Source",
            ["PluginLoadFailed"] = "Could not load plugin {0}: {1}",
            ["Language"] = "Language",
        }
    };

    /// <summary>
    /// An unknown or empty code becomes "ja", the default of AppConfig.
    /// </summary>
    public static string Normalize(string code)
    {
        return Options.FirstOrDefault(o => String.Equals(o.Code, code, StringComparison.OrdinalIgnoreCase))?.Code ?? "ja";
    }

    /// <summary>
    /// A key with no text is returned as it is.
    /// </summary>
    public static string Get(string code, string key)
    {
        return Texts[Normalize(code)].TryGetValue(key, out string text) ? text : key;
    }
}
