/*
 * Defines the contract for a comment plugin: an Id and descriptive text, hookup to the host
 * through Initialize, asynchronous handling of each chat comment, and an optional settings dialog.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PikiTTS.Models;

namespace PikiTTS.Plugins;

public interface ICommentPlugin : IDisposable
{
    string Id { get; }
    string DisplayName { get; }
    string Description { get; }
    /// <summary>
    /// In the plugin manager form, this value decides whether the Settings button is enabled for
    /// the plugin.
    /// </summary>
    bool HasSettings { get; }

    void Initialize(IPluginHost host);
    Task OnCommentAsync(ChatComment comment, CancellationToken cancellationToken);
    void ShowSettings(IWin32Window owner);
}
