/*
 * Lists what the application offers to plugins: a config directory, language information with a
 * change event, and per-plugin metadata and text lookups that take caller-supplied fallbacks. It
 * also provides status messages, avatar assignment for comments, and asynchronous comment sending
 * with an availability flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using PikiTTS.Models;
using PikiTTS.Services;

namespace PikiTTS.Plugins;

public interface IPluginHost
{
    string ConfigDirectory { get; }
    string LanguageCode { get; }
    IReadOnlyList<LanguageOption> LanguageOptions { get; }
    bool IsCommentSendAvailable { get; }

    event EventHandler? LanguageChanged;

    string GetPluginMetadata(string pluginId, string key, string fallback);
    string GetPluginText(string pluginId, string key, string fallback);
    void SetStatus(string message);
    void SetCommentAvatar(ChatComment comment, Image avatar);
    Task SendCommentAsync(string comment, CancellationToken cancellationToken);
}
