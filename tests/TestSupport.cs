using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PikiTTS.Models;
using PikiTTS.Plugins;
using PikiTTS.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PikiTTS.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Every test starts from a first run: no saved settings and only the bundled plugins.
    /// </summary>
    public static void Reset(AppConfig config = null)
    {
        if (Directory.Exists(AppPaths.ConfigRoot)) Directory.Delete(AppPaths.ConfigRoot, true);
        foreach (string dir in new[] { "sample", "broken" }.Select(d => Path.Combine(AppPaths.PluginRoot, d)).Where(Directory.Exists)) Directory.Delete(dir, true);
        if (config != null) new JsonConfigStore<AppConfig>(AppPaths.AppConfigPath).Save(config);
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            if (child is T found) yield return found;
            foreach (T inner in All<T>(child)) yield return inner;
        }
    }

    /// <summary>
    /// Pumps the UI while it waits, so calls posted from other threads run.
    /// </summary>
    public static bool WaitFor(System.Func<bool> condition, int seconds = 10)
    {
        for (int i = 0; i < seconds * 20 && !condition(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return condition();
    }
}

/// <summary>
/// A plugin that lives outside the exe, loaded through its own manifest.
/// </summary>
public sealed class SamplePlugin : ICommentPlugin
{
    public string Id => "sample";
    public string DisplayName => "Sample";
    public string Description => "";
    public bool HasSettings => false;
    public void Initialize(IPluginHost host) { }
    public Task OnCommentAsync(ChatComment comment, CancellationToken cancellationToken) => Task.CompletedTask;
    public void ShowSettings(IWin32Window owner) { }
    public void Dispose() { }
}
