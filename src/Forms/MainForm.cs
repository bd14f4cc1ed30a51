/*
 * Builds the main window around one AppConfig that is loaded at start and shared with the
 * PluginManager. The manager gets callbacks that post status texts and avatars to the UI thread,
 * report whether sending is possible, and send through the PikiClient. The connect button logs in
 * when an email is given and then follows the stream; each received comment is added to the list
 * and queued for the plugins, and each connection change rebuilds the plugin docks. The
 * constructor's order matters: the list's columns and the manager must exist before ApplyTexts
 * labels them, and plugins load last. The config is written back on the remember toggle, on
 * connect, on a language switch and on close.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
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
    private readonly PikiClient client = new();
    private readonly Label streamIdLabel = new() { AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly TextBox streamIdBox = new() { Width = 120 };
    private readonly Label emailLabel = new() { AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly TextBox emailBox = new() { Width = 160 };
    private readonly Label passwordLabel = new() { AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly TextBox passwordBox = new() { Width = 120, UseSystemPasswordChar = true };
    private readonly CheckBox rememberBox = new() { AutoSize = true };
    private readonly Button connectButton = new() { AutoSize = true };
    private readonly ListView commentList = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, SmallImageList = new ImageList { ImageSize = new Size(24, 24), ColorDepth = ColorDepth.Depth32Bit } };
    private bool connected;

    public MainForm()
    {
        // A missing or unreadable app.json gives a default AppConfig, so the fields below are then
        // filled from its defaults.
        config = configStore.Load();
        Text = "PikiTTS";
        Size = new Size(config.WindowWidth, config.WindowHeight);
        streamIdBox.Text = config.LastStreamId;
        rememberBox.Checked = config.RememberLogin;
        emailBox.Text = config.SavedEmail;
        passwordBox.Text = config.SavedPassword;
        // Toggling the box saves at once, so unchecking it clears the stored email and password
        // straight away rather than at close.
        rememberBox.CheckedChanged += (_, _) => SaveConnectionSettings();
        // Login failures are caught inside ToggleConnectionAsync and shown in the status bar, so
        // the awaited handler does not throw for them.
        connectButton.Click += async (_, _) => await ToggleConnectionAsync();
        // Three columns hold the user, the time and the text; they must exist before ApplyTexts,
        // which indexes columns 0 to 2.
        commentList.Columns.AddRange(new[] { new ColumnHeader { Width = 160 }, new ColumnHeader { Width = 70 }, new ColumnHeader { Width = 600 } });
        FlowLayoutPanel connectionBar = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(4) };
        connectionBar.Controls.AddRange(new Control[] { streamIdLabel, streamIdBox, emailLabel, emailBox, passwordLabel, passwordBox, rememberBox, connectButton });
        content.Controls.Add(commentList);

        pluginsMenu.Click += (_, _) => ShowPluginManager();
        foreach (LanguageOption option in LanguageCatalog.Options)
        {
            // Each item keeps its language code in Tag, which ApplyTexts compares with the current
            // code to tick one item.
            languageMenu.DropDownItems.Add(new ToolStripMenuItem(option.Name, null, (_, _) => SetLanguage(option.Code)) { Tag = option.Code });
        }
        menu.Items.Add(pluginsMenu);
        menu.Items.Add(languageMenu);
        StatusStrip statusStrip = new();
        statusStrip.Items.Add(status);
        // Docking runs from the last control added to the first, so the strips take the edges
        // and the content fills what is left.
        Controls.Add(content);
        Controls.Add(connectionBar);
        Controls.Add(menu);
        Controls.Add(statusStrip);
        MainMenuStrip = menu;

        // The status and avatar callbacks go through OnUi because they can arrive from another
        // thread. Sending counts as possible only while connected with a login. The send callback
        // reads config.LastStreamId at call time, which is the ID saved on the last connect rather
        // than the box's current text. The manager is created before ApplyTexts because T reads
        // its LanguageCode.
        PluginManager = new PluginManager(config, configStore, message => OnUi(() => status.Text = message), (comment, avatar) => OnUi(() => ShowAvatar(comment, avatar)), () => connected && client.IsLoggedIn, (text, token) => client.SendCommentAsync(config.LastStreamId, text, token));
        // The handler is attached before LoadPlugins, so a change raised by the first load already
        // builds the docks.
        PluginManager.PluginsChanged += (_, _) => RebuildDocks();
        ApplyTexts();
        PluginManager.LoadPlugins();
    }

    internal PluginManager PluginManager { get; }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // While the window is maximized or minimized, Bounds is not its normal size, so
        // RestoreBounds is used instead: an 800x500 window that is now maximized still saves
        // 800x500.
        Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        config.WindowWidth = bounds.Width;
        config.WindowHeight = bounds.Height;
        // Besides the login fields, this call writes the whole config, which is what stores the
        // size set just above.
        SaveConnectionSettings();
        client.Dispose();
        PluginManager.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// With an email the account logs in first; without one the stream is only read.
    /// </summary>
    internal async Task ToggleConnectionAsync()
    {
        if (connected)
        {
            // Stop also drops the login token, so the next connect logs in again when an email is
            // given.
            client.Stop();
            SetConnected(false, "Disconnected");
            return;
        }
        // A blank or whitespace-only stream ID stops here, before anything is saved.
        if (streamIdBox.Text.Trim().Length == 0)
        {
            status.Text = T("StreamIdRequired");
            return;
        }
        // Saving first makes config.LastStreamId the trimmed ID, which both Follow below and the
        // send callback read.
        SaveConnectionSettings();
        if (emailBox.Text.Trim().Length > 0)
        {
            // The email is trimmed but the password is passed as typed. On failure the message is
            // shown and the form stays disconnected.
            try { await client.LoginAsync(emailBox.Text.Trim(), passwordBox.Text, CancellationToken.None); }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                return;
            }
        }
        // Follow's callbacks run on its polling task, so both are marshalled through OnUi.
        client.Follow(config.LastStreamId, comment => OnUi(() => AddComment(comment)), message => OnUi(() => status.Text = message));
        SetConnected(true, "Connected");
    }

    /// <summary>
    /// The docks are rebuilt, since a dock reads whether sending is available when it is made.
    /// </summary>
    private void SetConnected(bool value, string message)
    {
        // The flag is set before RebuildDocks so that the new docks read the new state through the
        // manager's can-send callback.
        connected = value;
        connectButton.Text = T(value ? "Disconnect" : "Connect");
        // The message is a catalog key, so the status bar shows its translation.
        status.Text = T(message);
        RebuildDocks();
    }

    private void AddComment(ChatComment comment)
    {
        // The row keeps the comment object in Tag so that ShowAvatar can find it later by
        // reference, and the row is added before the comment is queued for the plugins. The time
        // is shown in local 24-hour form, such as "14:05:09".
        commentList.Items.Add(new ListViewItem(new[] { comment.User, comment.ReceivedAt.ToLocalTime().ToString("HH:mm:ss"), comment.Text }) { Tag = comment }).EnsureVisible();
        PluginManager.EnqueueComment(comment);
    }

    private void ShowAvatar(ChatComment comment, Image avatar)
    {
        // Tag is an object, so == compares references and matches only the row made for this exact
        // comment; if there is no such row, the avatar is dropped.
        ListViewItem item = commentList.Items.Cast<ListViewItem>().LastOrDefault(i => i.Tag == comment);
        if (item == null) return;
        // Every avatar is appended as a new image, so the row gets the last index: with three
        // images already held, this one gets index 3.
        commentList.SmallImageList.Images.Add(avatar);
        item.ImageIndex = commentList.SmallImageList.Images.Count - 1;
    }

    /// <summary>
    /// The email and password are kept only while Remember login is checked.
    /// </summary>
    private void SaveConnectionSettings()
    {
        config.LastStreamId = streamIdBox.Text.Trim();
        config.RememberLogin = rememberBox.Checked;
        // With the box unchecked, both fields are stored as empty strings, so nothing of the login
        // stays in app.json.
        config.SavedEmail = rememberBox.Checked ? emailBox.Text.Trim() : string.Empty;
        config.SavedPassword = rememberBox.Checked ? passwordBox.Text : string.Empty;
        configStore.Save(config);
    }

    internal void ShowPluginManager()
    {
        using PluginManagerForm form = new(PluginManager, PluginManager.LoadPlugins);
        form.ShowDialog(this);
    }

    internal void SetLanguage(string code)
    {
        // The code is saved and the plugins are told before ApplyTexts runs, since ApplyTexts
        // reads the language back through the manager.
        config.LanguageCode = code;
        configStore.Save(config);
        PluginManager.NotifyLanguageChanged();
        ApplyTexts();
    }

    private void ApplyTexts()
    {
        pluginsMenu.Text = T("Plugins");
        languageMenu.Text = T("Language");
        streamIdLabel.Text = T("StreamId");
        emailLabel.Text = T("Email");
        passwordLabel.Text = T("Password");
        rememberBox.Text = T("RememberLogin");
        // The button text follows the connection state, since this method also runs on a language
        // switch.
        connectButton.Text = T(connected ? "Disconnect" : "Connect");
        commentList.Columns[0].Text = T("User");
        commentList.Columns[1].Text = T("Time");
        commentList.Columns[2].Text = T("Comment");
        foreach (ToolStripMenuItem item in languageMenu.DropDownItems)
        {
            item.Checked = (string)item.Tag == PluginManager.LanguageCode;
        }
        // Dock titles are read again from the plugin kept in Tag, so a language switch relabels
        // the docks without rebuilding them.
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
        // ToList takes a copy because removing from content.Controls while enumerating it would
        // change the collection in use. Disposing a GroupBox also disposes the plugin control
        // inside it; the comment list is not a GroupBox, so it stays.
        foreach (GroupBox dock in content.Controls.OfType<GroupBox>().ToList())
        {
            content.Controls.Remove(dock);
            dock.Dispose();
        }
        // Only enabled plugins that implement IDockPlugin get a dock, and they are added in the
        // manager's order.
        foreach (IDockPlugin plugin in PluginManager.Plugins.Where(p => p.Enabled).Select(p => p.Plugin).OfType<IDockPlugin>())
        {
            Control control = plugin.CreateDockControl();
            // The box is 12 pixels wider and 24 taller than the control to make room for its
            // border and caption, so a 200x100 control gets a 212x124 box. Because each dock is
            // added after the Fill list, it is docked before the list and takes its edge, and the
            // list fills what is left.
            content.Controls.Add(new GroupBox { Text = plugin.DockTitle, Dock = plugin.PreferredDock, Size = control.Size + new Size(12, 24), Tag = plugin, Controls = { control } });
        }
    }

    /// <summary>
    /// Calls from other threads (PluginManager's worker, the client's polling) are posted to the
    /// UI thread.
    /// </summary>
    private void OnUi(Action action)
    {
        // BeginInvoke posts the action and returns without waiting, so a worker thread is not held
        // up by the UI.
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    /// <summary>
    /// An unknown key comes back unchanged from LanguageCatalog.Get.
    /// </summary>
    private string T(string key) => LanguageCatalog.Get(PluginManager.LanguageCode, key);
}
