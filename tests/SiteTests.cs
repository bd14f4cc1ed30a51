/*
 * Runs the app and its plugins against a local web site started once on a free port, which the app
 * finds through the PIKITTS_SITE_URL environment variable. Each test instance gets its own stream
 * id, so comments from one test never reach another. Connect drives the form's connect/disconnect
 * toggle and BobSays posts as the second account from a background task, while TestSupport.WaitFor
 * pumps the UI until the results show up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PikiSite;
using PikiTTS.Forms;
using PikiTTS.Models;
using PikiTTS.Plugins;
using PikiTTS.Services;
using Xunit;

namespace PikiTTS.Tests;

/// <summary>
/// The app against the stand-in site, started here on a free port. It stays open to the end of
/// the run: closing it just before the test domain unloads made Mono abort now and then.
/// </summary>
public sealed class SiteFixture
{
    public readonly StubSite Site;

    public SiteFixture()
    {
        // Binding to port 0 lets the OS choose a free port; the probe is stopped again so the site
        // can bind that same number.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("PIKITTS_SITE_URL", "http://127.0.0.1:" + port + "/");
        // These are the credentials the tests log in with: the first for the app's saved login,
        // the second for BobSays.
        Site = new StubSite(port, new[] { "alice@example.com:secret:Alice", "bob@example.com:pw:Bob" });
        Site.Start();
    }
}

public class SiteTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh stream id.
    /// </summary>
    private readonly string stream = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Taking the fixture makes xUnit start the site once, before the first test of the class runs.
    /// </summary>
    public SiteTests(SiteFixture site) { }

    [Fact]
    public void CommentsOfOtherAccountsAppearInOrderWithTheirPictures()
    {
        TestSupport.Reset(new AppConfig { LastStreamId = stream, PluginEnabled = { ["comment-avatars"] = true } });
        using MainForm form = new();
        Connect(form);
        BobSays("one", "two");
        ListView list = TestSupport.All<ListView>(form).Single();
        // Each comment counts only once its picture is set, so this waits for both pictures, not
        // just both rows.
        Assert.True(TestSupport.WaitFor(() => list.Items.Cast<ListViewItem>().Count(i => i.ImageIndex >= 0) == 2));
        // WaitFor returns false after 2 seconds if no third row appears, which shows no comment
        // was added twice.
        Assert.False(TestSupport.WaitFor(() => list.Items.Count > 2, 2));
        // Column 0 holds the sender's name and column 2 the comment text, so each entry reads as
        // name and text.
        Assert.Equal(new[] { "Bob one", "Bob two" }, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + " " + i.SubItems[2].Text));
        Assert.Equal(new Size(24, 24), list.SmallImageList.Images[list.Items[0].ImageIndex].Size);
    }

    [Fact]
    public void APictureThatCannotBeFetchedIsTheColouredSquare()
    {
        TestSupport.Reset();
        // Every image the manager passes to its second callback is collected here, one per comment
        // in this test.
        List<Image> avatars = new();
        using PluginManager manager = new(new AppConfig { PluginEnabled = { ["comment-avatars"] = true } }, new JsonConfigStore<AppConfig>(System.IO.Path.GetTempFileName()), _ => { }, (_, image) => avatars.Add(image), () => false, (_, _) => Task.CompletedTask);
        manager.LoadPlugins();
        // The plugins are reloaded while the first picture is still on its way, and comments go on.
        TcpListener slow = new(IPAddress.Loopback, 0);
        slow.Start();
        manager.EnqueueComment(new ChatComment(DateTimeOffset.Now, "Nobody", "hi", "{}", "http://" + slow.LocalEndpoint + "/Nobody.png"));
        // The listener never answers, so the first picture request stays open until its socket is
        // closed.
        Assert.True(TestSupport.WaitFor(slow.Pending));
        Socket download = slow.AcceptSocket();
        // The reload runs while that request is still open; closing the socket afterwards makes
        // the download fail.
        manager.LoadPlugins();
        download.Close();
        slow.Stop();
        manager.EnqueueComment(new ChatComment(DateTimeOffset.Now, "Nobody", "hi", "{}", Environment.GetEnvironmentVariable("PIKITTS_SITE_URL") + "avatars/Nobody.png"));
        // Both comments must still produce an image, even the one whose download broke during the
        // reload.
        Assert.True(TestSupport.WaitFor(() => avatars.Count == 2));
        Bitmap square = (Bitmap)avatars[1];
        // Two points inside the 24 by 24 image having the same colour show that a filled square
        // came back, not a fetched picture.
        Assert.Equal(square.GetPixel(5, 5), square.GetPixel(18, 18));
    }

    [Fact]
    public void SendingFromTheDockReachesTheSiteAndTheList()
    {
        TestSupport.Reset(new AppConfig { LastStreamId = stream, RememberLogin = true, SavedEmail = "alice@example.com", SavedPassword = "secret", PluginEnabled = { ["comment-sender"] = true } });
        using MainForm form = new();
        form.Show();
        // The send box stays disabled until a connection exists.
        Assert.False(TestSupport.All<TextBox>(TestSupport.All<GroupBox>(form).Single()).Single().Enabled);
        Connect(form);
        TextBox box = TestSupport.All<TextBox>(TestSupport.All<GroupBox>(form).Single()).Single();
        box.Text = "hello";
        TestSupport.All<Button>(TestSupport.All<GroupBox>(form).Single()).Single().PerformClick();
        ListView list = TestSupport.All<ListView>(form).Single();
        Assert.True(TestSupport.WaitFor(() => list.Items.Count == 1));
        Assert.Equal("Alice", list.Items[0].Text);
        Assert.Equal("hello", list.Items[0].SubItems[2].Text);
        // After sending, the box is cleared, and the comment reaches the list by coming back from
        // the site.
        Assert.Equal("", box.Text);
    }

    [Fact]
    public void NoConnectionWithoutStreamOrWithWrongPasswordAndNoCommentsAfterDisconnect()
    {
        TestSupport.Reset(new AppConfig { RememberLogin = true, SavedEmail = "alice@example.com", SavedPassword = "wrong" });
        using MainForm form = new();
        Connect(form);
        // With no stream id saved, the attempt stops before any login.
        Assert.Equal("配信IDを入力してください。", Status(form));
        TestSupport.All<TextBox>(TestSupport.All<FlowLayoutPanel>(form).Single()).First().Text = stream;
        Connect(form);
        Assert.Equal("Wrong email or password.", Status(form));
        Assert.False(form.PluginManager.IsCommentSendAvailable);
        // With the second box empty, the next attempt connects even though the saved password is
        // wrong.
        TestSupport.All<TextBox>(TestSupport.All<FlowLayoutPanel>(form).Single()).ElementAt(1).Text = "";
        Connect(form);
        Assert.Equal("接続しました。", Status(form));
        // The second call toggles the connection off.
        Connect(form);
        BobSays("after");
        // This gives a comment that arrives after disconnecting time to show up, so the empty list
        // proves it was ignored.
        Thread.Sleep(2500);
        Application.DoEvents();
        Assert.Empty(TestSupport.All<ListView>(form).Single().Items);
    }

    [Fact]
    public void LoginAndStreamComeBackAfterARestartUntilRememberIsUnchecked()
    {
        TestSupport.Reset();
        using (MainForm form = new())
        {
            TextBox[] boxes = TestSupport.All<TextBox>(TestSupport.All<FlowLayoutPanel>(form).Single()).ToArray();
            boxes[0].Text = stream;
            boxes[1].Text = "alice@example.com";
            boxes[2].Text = "secret";
            TestSupport.All<CheckBox>(form).Single().Checked = true;
            form.Show();
            // Closing the form is what saves the boxes and the checkbox for the next form.
            form.Close();
        }
        using (MainForm form = new())
        {
            Assert.Equal(new[] { stream, "alice@example.com", "secret" }, TestSupport.All<TextBox>(TestSupport.All<FlowLayoutPanel>(form).Single()).Select(b => b.Text));
            TestSupport.All<CheckBox>(form).Single().Checked = false;
        }
        AppConfig saved = new JsonConfigStore<AppConfig>(AppPaths.AppConfigPath).Load();
        // Unchecking without closing the form is enough: the file keeps the stream id but drops
        // the email and password.
        Assert.Equal(new[] { stream, "", "" }, new[] { saved.LastStreamId, saved.SavedEmail, saved.SavedPassword });
    }

    private static void Connect(MainForm form)
    {
        // The same call connects or disconnects, so this asserts only that the task finished, not
        // how it turned out.
        Task connecting = form.ToggleConnectionAsync();
        Assert.True(TestSupport.WaitFor(() => connecting.IsCompleted));
    }

    private static string Status(MainForm form) => form.Controls.OfType<StatusStrip>().Single().Items[0].Text;

    private void BobSays(params string[] texts)
    {
        // Off the UI thread, whose context would wait for the pump this call blocks.
        Task.Run(async () =>
        {
            using PikiClient bob = new();
            await bob.LoginAsync("bob@example.com", "pw", CancellationToken.None);
            // Each send is awaited before the next, so the site receives the texts in the order
            // given.
            foreach (string text in texts) await bob.SendCommentAsync(stream, text, CancellationToken.None);
        }).Wait();
    }
}
