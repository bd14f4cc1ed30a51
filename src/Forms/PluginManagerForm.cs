/*
 * Lists the plugin manager's plugins in a checkable list and shows details for the selected one.
 * Checking or unchecking an item passes the plugin's Id and new state to SetEnabled, and selecting
 * an item refreshes the details label and the Settings button. The Rescan button runs the caller's
 * callback and then rebuilds the list from pluginManager.Plugins. The Folder button opens the
 * plugin root through the shell. All captions are looked up in LanguageCatalog with the manager's
 * current language code.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PikiTTS.Plugins;
using PikiTTS.Services;

namespace PikiTTS.Forms;

public sealed class PluginManagerForm : Form
{
    private readonly PluginManager pluginManager;
    private readonly Action rescanPlugins;
    /// <summary>
    /// CheckOnClick lets a single click toggle an item's box, and FormattingEnabled is required for
    /// the Format handler below to run.
    /// </summary>
    private readonly CheckedListBox pluginList = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, FormattingEnabled = true };
    private readonly Label details = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, AutoEllipsis = true };
    private readonly Button settingsButton = new() { Width = 86 };

    public PluginManagerForm(PluginManager pluginManager, Action rescanPlugins)
    {
        this.pluginManager = pluginManager;
        this.rescanPlugins = rescanPlugins;

        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = T("Plugins");
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(540, 300);
        MinimizeBox = false;

        pluginList.ItemCheck += PluginListItemCheck;
        // The list items are the descriptors themselves, so this handler replaces their default
        // text with the localized display name.
        pluginList.Format += (_, e) =>
        {
            if (e.ListItem is PluginDescriptor descriptor)
            {
                e.Value = descriptor.DisplayName(pluginManager.LanguageCode);
            }
        };
        pluginList.SelectedIndexChanged += (_, _) => RefreshDetails();
        settingsButton.Click += (_, _) => ShowSelectedSettings();

        Controls.Add(CreateLayout());
        ReloadList();
    }

    private Control CreateLayout()
    {
        // The plugin list takes all the height left over after the fixed 72-pixel details row and
        // the 34-pixel button row.
        TableLayoutPanel root = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(8),
            ColumnCount = 1,
            RowCount = 3,
            RowStyles =
            {
                new RowStyle(SizeType.Percent, 100f),
                new RowStyle(SizeType.Absolute, 72f),
                new RowStyle(SizeType.Absolute, 34f)
            },
            Controls =
            {
                { pluginList, 0, 0 },
                { details, 0, 1 }
            }
        };

        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };

        // Because its DialogResult is OK, this button closes the form without a click handler when
        // the form is shown with ShowDialog.
        Button closeButton = new() { Text = T("Close"), Width = 86, DialogResult = DialogResult.OK };
        Button rescanButton = new() { Text = T("Rescan"), Width = 86 };
        Button folderButton = new() { Text = T("Folder"), Width = 86 };
        settingsButton.Text = T("Settings");

        // The callback runs first so that the rebuilt list reflects whatever the rescan changed in
        // pluginManager.Plugins.
        rescanButton.Click += (_, _) =>
        {
            rescanPlugins();
            ReloadList();
        };
        folderButton.Click += (_, _) => Process.Start(new ProcessStartInfo
        {
            FileName = AppPaths.PluginRoot,
            UseShellExecute = true
        });

        // With right-to-left flow, the first button added sits at the right edge, so the buttons
        // read Folder, Rescan, Settings, Close from left to right.
        buttons.Controls.Add(closeButton);
        buttons.Controls.Add(settingsButton);
        buttons.Controls.Add(rescanButton);
        buttons.Controls.Add(folderButton);
        root.Controls.Add(buttons, 0, 2);
        return root;
    }

    private void ReloadList()
    {
        // The handler is detached while the list is rebuilt, so setting each item's initial check
        // from descriptor.Enabled cannot reach SetEnabled.
        pluginList.ItemCheck -= PluginListItemCheck;
        pluginList.Items.Clear();
        foreach (PluginDescriptor descriptor in pluginManager.Plugins)
        {
            pluginList.Items.Add(descriptor, descriptor.Enabled);
        }
        pluginList.ItemCheck += PluginListItemCheck;

        if (pluginList.Items.Count > 0)
        {
            pluginList.SelectedIndex = 0;
        }

        RefreshDetails();
    }

    private void PluginListItemCheck(object? sender, ItemCheckEventArgs e)
    {
        // ItemCheck is raised before the box changes, so the new state is read from e.NewValue
        // rather than from the list.
        if (pluginList.Items[e.Index] is PluginDescriptor descriptor)
        {
            pluginManager.SetEnabled(descriptor.Plugin.Id, e.NewValue == CheckState.Checked);
        }
    }

    private void RefreshDetails()
    {
        PluginDescriptor? descriptor = SelectedDescriptor;
        if (descriptor == null)
        {
            // This branch is reached only when the manager has no plugins, because
            // SelectedDescriptor otherwise falls back to the first plugin.
            details.Text = T("PluginFolderHint");
            settingsButton.Enabled = false;
            return;
        }

        details.Text = descriptor.DisplayName(pluginManager.LanguageCode) + "\r\n" +
            descriptor.Description(pluginManager.LanguageCode) + "\r\n" +
            T("Source") + ": " + descriptor.Source;
        // The Settings button is enabled only for plugins that report HasSettings, which keeps
        // ShowSelectedSettings limited to them.
        settingsButton.Enabled = descriptor.Plugin.HasSettings;
    }

    private void ShowSelectedSettings()
    {
        SelectedDescriptor?.Plugin.ShowSettings(this);
    }

    private PluginDescriptor? SelectedDescriptor
    {
        get
        {
            // When nothing is selected, this returns the first plugin, so it is null only when
            // Plugins is empty.
            return pluginList.SelectedItem as PluginDescriptor ?? pluginManager.Plugins.FirstOrDefault();
        }
    }

    private string T(string key)
    {
        return LanguageCatalog.Get(pluginManager.LanguageCode, key);
    }
}
