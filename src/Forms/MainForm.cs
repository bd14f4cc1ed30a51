using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PikiTTS.Models;
using PikiTTS.Plugins;
using PikiTTS.Services;

namespace PikiTTS.Forms;

public sealed class MainForm : Form
{
    private readonly JsonConfigStore<AppConfig> configStore = new(AppPaths.AppConfigPath);
    private readonly AppConfig config;
    private readonly MenuStrip menu = new();
    private readonly ToolStripMenuItem pluginsMenu = new();
    private readonly ToolStripMenuItem languageMenu = new();
    private readonly ToolStripStatusLabel status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Panel content = new() { Dock = DockStyle.Fill };

    public MainForm()
    {
        config = configStore.Load();
        Text = "PikiTTS";
        Size = new Size(config.WindowWidth, config.WindowHeight);

        pluginsMenu.Click += (_, _) => ShowPluginManager();
        foreach (LanguageOption option in LanguageCatalog.Options)
        {
            languageMenu.DropDownItems.Add(new ToolStripMenuItem(option.Name, null, (_, _) => SetLanguage(option.Code)) { Tag = option.Code });
        }
        menu.Items.Add(pluginsMenu);
        menu.Items.Add(languageMenu);
        StatusStrip statusStrip = new();
        statusStrip.Items.Add(status);
        // Docking runs from the last control added to the first, so the strips take the edges
        // and the content fills what is left.
        Controls.Add(content);
        Controls.Add(menu);
        Controls.Add(statusStrip);
        MainMenuStrip = menu;

        PluginManager = new PluginManager(config, configStore, message => OnUi(() => status.Text = message), (_, _) => { }, () => false, (_, _) => Task.CompletedTask);
        PluginManager.PluginsChanged += (_, _) => RebuildDocks();
        ApplyTexts();
        PluginManager.LoadPlugins();
    }

    internal PluginManager PluginManager { get; }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        config.WindowWidth = bounds.Width;
        config.WindowHeight = bounds.Height;
        configStore.Save(config);
        PluginManager.Dispose();
        base.OnFormClosed(e);
    }

    internal void ShowPluginManager()
    {
        using PluginManagerForm form = new(PluginManager, PluginManager.LoadPlugins);
        form.ShowDialog(this);
    }

    internal void SetLanguage(string code)
    {
        config.LanguageCode = code;
        configStore.Save(config);
        PluginManager.NotifyLanguageChanged();
        ApplyTexts();
    }

    private void ApplyTexts()
    {
        pluginsMenu.Text = T("Plugins");
        languageMenu.Text = T("Language");
        foreach (ToolStripMenuItem item in languageMenu.DropDownItems)
        {
            item.Checked = (string)item.Tag == PluginManager.LanguageCode;
        }
        foreach (GroupBox dock in content.Controls.OfType<GroupBox>())
        {
            dock.Text = ((IDockPlugin)dock.Tag).DockTitle;
        }
    }

    /// <summary>
    /// Each enabled dock plugin gets a fresh control, so enabling, disabling and rescanning all
    /// come down to one rebuild.
    /// </summary>
    private void RebuildDocks()
    {
        foreach (GroupBox dock in content.Controls.OfType<GroupBox>().ToList())
        {
            content.Controls.Remove(dock);
            dock.Dispose();
        }
        foreach (IDockPlugin plugin in PluginManager.Plugins.Where(p => p.Enabled).Select(p => p.Plugin).OfType<IDockPlugin>())
        {
            Control control = plugin.CreateDockControl();
            content.Controls.Add(new GroupBox { Text = plugin.DockTitle, Dock = plugin.PreferredDock, Size = control.Size + new Size(12, 24), Tag = plugin, Controls = { control } });
        }
    }

    /// <summary>
    /// Calls from PluginManager's worker thread are posted to the UI thread.
    /// </summary>
    private void OnUi(Action action)
    {
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    private string T(string key) => LanguageCatalog.Get(PluginManager.LanguageCode, key);
}
