/*
 * Drives MainForm, PluginManagerForm and PluginManager against the app's own Plugins and Config
 * folders, starting each test with TestSupport.Reset. Persistence is checked by loading app.json
 * through a fresh JsonConfigStore after the form closes. Where no language is set, the texts are
 * expected in Japanese, the AppConfig default that the last test confirms.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PikiTTS.Forms;
using PikiTTS.Models;
using PikiTTS.Plugins;
using PikiTTS.Services;
using Xunit;

namespace PikiTTS.Tests;

public class AppTests
{
    [Fact]
    public void StartsAtSavedSizeAndLanguageWithBundledPluginsOff()
    {
        TestSupport.Reset(new AppConfig { LanguageCode = "en", WindowWidth = 700, WindowHeight = 400 });
        using (MainForm form = new())
        {
            form.Show();
            Assert.Equal(new Size(700, 400), form.Size);
            Assert.Equal("Plugins", form.MainMenuStrip.Items[0].Text);
            Assert.Contains(form.PluginManager.Plugins, p => p.Plugin.Id == "comment-sender");
            Assert.Contains(form.PluginManager.Plugins, p => p.Plugin.Id == "comment-avatars");
            Assert.All(form.PluginManager.Plugins, p => Assert.False(p.Enabled));
            // The size is set in the normal window state, so OnFormClosed saves Bounds and
            // app.json gets a width of 800.
            form.Size = new Size(800, 500);
            form.Close();
        }
        Assert.Equal(800, new JsonConfigStore<AppConfig>(AppPaths.AppConfigPath).Load().WindowWidth);
    }

    [Fact]
    public void PluginManagerListsTogglesAndKeepsTheChoice()
    {
        TestSupport.Reset();
        using (MainForm form = new())
        using (PluginManagerForm manager = new(form.PluginManager, form.PluginManager.LoadPlugins))
        {
            CheckedListBox list = TestSupport.All<CheckedListBox>(manager).Single();
            // Indexes are found by Id rather than by position, and found again after the rescan
            // below.
            int sender = list.Items.Cast<PluginDescriptor>().ToList().FindIndex(p => p.Plugin.Id == "comment-sender");
            // "コメント送信" is the plugin's display name under the default Japanese language.
            Assert.Equal("コメント送信", list.GetItemText(list.Items[sender]));
            list.SelectedIndex = sender;
            Assert.Contains("場所: ", TestSupport.All<Label>(manager).Single().Text);
            Assert.False(TestSupport.All<Button>(manager).Single(b => b.Text == "設定").Enabled);
            // Checking the item and then rescanning shows that the enabled state outlives a
            // reload.
            list.SetItemChecked(sender, true);
            TestSupport.All<Button>(manager).Single(b => b.Text == "再読み込み").PerformClick();
            Assert.True(list.GetItemChecked(list.Items.Cast<PluginDescriptor>().ToList().FindIndex(p => p.Plugin.Id == "comment-sender")));
            form.Close();
        }
        // The choice is stored in AppConfig.PluginEnabled and has been saved by the time the form
        // closes.
        Assert.True(new JsonConfigStore<AppConfig>(AppPaths.AppConfigPath).Load().PluginEnabled["comment-sender"]);
    }

    [Fact]
    public void OwnPluginFolderLoadsAndBrokenOnesAreReported()
    {
        TestSupport.Reset();
        // Three folders are set up: one whose manifest names this test assembly, one that names an
        // assembly that is absent, and one nested inside that with a manifest that is not JSON.
        Directory.CreateDirectory(Path.Combine(AppPaths.PluginRoot, "sample"));
        File.WriteAllText(Path.Combine(AppPaths.PluginRoot, "sample", "plugin.json"), "{\"Assembly\":\"" + typeof(SamplePlugin).Assembly.Location + "\",\"Type\":\"PikiTTS.Tests.SamplePlugin\"}");
        Directory.CreateDirectory(Path.Combine(AppPaths.PluginRoot, "broken", "json"));
        File.WriteAllText(Path.Combine(AppPaths.PluginRoot, "broken", "plugin.json"), "{\"Assembly\":\"missing.dll\",\"Type\":\"Missing.Plugin\"}");
        File.WriteAllText(Path.Combine(AppPaths.PluginRoot, "broken", "json", "plugin.json"), "{ not json");
        List<string> status = new();
        using PluginManager manager = new(new AppConfig(), new JsonConfigStore<AppConfig>(Path.GetTempFileName()), status.Add, (_, _) => { }, () => false, (_, _) => Task.CompletedTask);
        manager.LoadPlugins();
        Assert.Contains(manager.Plugins, p => p.Plugin.Id == "sample" && p.Source.EndsWith("sample"));
        Assert.Contains(manager.Plugins, p => p.Plugin.Id == "comment-sender");
        // The messages name the folders "broken" and "json", in Japanese, the default language.
        Assert.Contains(status, s => s.StartsWith("プラグイン broken を読み込めませんでした"));
        Assert.Contains(status, s => s.StartsWith("プラグイン json を読み込めませんでした"));
        TestSupport.Reset();
    }

    [Fact]
    public void EnablingCommentSenderShowsItsLocalizedDock()
    {
        TestSupport.Reset();
        using MainForm form = new();
        // No Show is needed: the dock appears among the form's controls as soon as the plugin is
        // enabled and goes again when it is disabled.
        form.PluginManager.SetEnabled("comment-sender", true);
        GroupBox dock = TestSupport.All<GroupBox>(form).Single();
        Assert.Equal("コメント", dock.Text);
        Assert.Contains(TestSupport.All<Button>(dock), b => b.Text == "送信");
        form.PluginManager.SetEnabled("comment-sender", false);
        Assert.Empty(TestSupport.All<GroupBox>(form));
    }

    [Fact]
    public void LanguageSwitchReachesEveryTextAndIsKept()
    {
        TestSupport.Reset();
        using (MainForm form = new())
        {
            form.PluginManager.SetEnabled("comment-sender", true);
            // Switching after enabling checks that a live dock is relabelled as well.
            form.SetLanguage("en");
            Assert.Equal("Plugins", form.MainMenuStrip.Items[0].Text);
            // Item 1 of the language menu is "en", following the order of LanguageCatalog.Options.
            Assert.True(((ToolStripMenuItem)((ToolStripMenuItem)form.MainMenuStrip.Items[1]).DropDownItems[1]).Checked);
            GroupBox dock = TestSupport.All<GroupBox>(form).Single();
            // Both the GroupBox caption and the button inside it follow the switch.
            Assert.Equal("Chat", dock.Text);
            Assert.Contains(TestSupport.All<Button>(dock), b => b.Text == "Send");
            using PluginManagerForm manager = new(form.PluginManager, form.PluginManager.LoadPlugins);
            Assert.Equal("Plugins", manager.Text);
        }
        using MainForm again = new();
        Assert.Equal("en", again.PluginManager.LanguageCode);
    }

    [Fact]
    public void RulesTheStartRestsOn()
    {
        // An unknown language becomes Japanese; a missing text is its key.
        Assert.Equal("ja", LanguageCatalog.Normalize("fr"));
        Assert.Equal("NoSuchKey", LanguageCatalog.Get("en", "NoSuchKey"));
        // A manifest text falls back to English, then to the caller's default.
        PluginManifestText text = new(new() { ["ja"] = new() { ["Title"] = " " }, ["en"] = new() { ["Title"] = "Chat" } }, null);
        Assert.Equal("Chat", text.GetMetadata("ja", "Title", "x"));
        Assert.Equal("x", text.GetString("ja", "Title", "x"));
        // A missing or unreadable settings file gives the defaults.
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "{ broken");
        // 560 is AppConfig's default WindowHeight, returned here for the broken file.
        Assert.Equal(560, new JsonConfigStore<AppConfig>(path).Load().WindowHeight);
        File.Delete(path);
        // After the delete the file is missing, which also gives the defaults.
        Assert.Equal("ja", new JsonConfigStore<AppConfig>(path).Load().LanguageCode);
    }
}
