/*
 * Holds the app's texts in Japanese and English, keyed first by language code and then by text
 * key. Normalize maps any code onto one of the Options, ignoring case and falling back to "ja".
 * Get normalizes first and then falls back to the key itself, so every code in Options needs a
 * table in Texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PikiTTS.Services;

/// <summary>
/// The app's own texts; plugins bring theirs in their manifests.
/// </summary>
public static class LanguageCatalog
{
    /// <summary>
    /// The language menu is built in this order, so "ja" is item 0 and "en" is item 1.
    /// </summary>
    public static IReadOnlyList<LanguageOption> Options { get; } = new[] { new LanguageOption("ja", "日本語"), new LanguageOption("en", "English") };

    /// <summary>
    /// The {0} and {1} in PluginLoadFailed are format placeholders. A key that is absent from one
    /// table shows as the key itself in that language.
    /// </summary>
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
            ["StreamId"] = "配信ID",
            ["Email"] = "メール",
            ["Password"] = "パスワード",
            ["RememberLogin"] = "ログインを保存",
            ["Connect"] = "接続",
            ["Disconnect"] = "切断",
            ["User"] = "ユーザー",
            ["Time"] = "時刻",
            ["Comment"] = "コメント",
            ["StreamIdRequired"] = "配信IDを入力してください。",
            ["Connected"] = "接続しました。",
            ["Disconnected"] = "切断しました。",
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
            ["StreamId"] = "Stream ID",
            ["Email"] = "Email",
            ["Password"] = "Password",
            ["RememberLogin"] = "Remember login",
            ["Connect"] = "Connect",
            ["Disconnect"] = "Disconnect",
            ["User"] = "User",
            ["Time"] = "Time",
            ["Comment"] = "Comment",
            ["StreamIdRequired"] = "Enter a stream ID.",
            ["Connected"] = "Connected.",
            ["Disconnected"] = "Disconnected.",
        }
    };

    /// <summary>
    /// An unknown or empty code becomes "ja", the default of AppConfig.
    /// </summary>
    public static string Normalize(string code)
    {
        // "EN" gives "en", while "fr", an empty string and null all give "ja".
        return Options.FirstOrDefault(o => String.Equals(o.Code, code, StringComparison.OrdinalIgnoreCase))?.Code ?? "ja";
    }

    /// <summary>
    /// A key with no text is returned as it is.
    /// </summary>
    public static string Get(string code, string key)
    {
        // Get("fr", "Connect") gives "接続", the Japanese text, and Get("en", "Nope") gives "Nope".
        return Texts[Normalize(code)].TryGetValue(key, out string text) ? text : key;
    }
}
