/*
 * Loads comment plugins from plugin.json manifests under the plugin root, keeps their enabled
 * flags in the shared app config, and passes each incoming chat comment to the enabled plugins on
 * one background worker. EnqueueComment writes to a bounded channel. The worker drains that
 * channel through DispatchCommentAsync, which copies the enabled plugins under a lock and awaits
 * them one by one. LoadPlugins disposes the old instances, writes the bundled manifests, scans the
 * folder, saves the config and raises PluginsChanged, in that order. Dispose stops the worker
 * before it disposes the plugins.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using PikiTTS.Models;
using PikiTTS.Services;

namespace PikiTTS.Plugins
{
    /// <summary>
    /// Each plugin gets this instance as its host in Initialize, so every host call it makes
    /// (status, avatar, sending, text lookup) goes to the delegates and stores given to the
    /// constructor.
    /// </summary>
    public sealed class PluginManager : IPluginHost, IDisposable
    {
        /// <summary>
        /// Shared settings object: LanguageCode and the PluginEnabled map are read from it, and it
        /// is saved through appConfigStore after loads and toggles.
        /// </summary>
        private readonly AppConfig appConfig;
        private readonly JsonConfigStore<AppConfig> appConfigStore;
        private readonly Action<string> statusSink;
        private readonly Action<ChatComment, Image> avatarSink;
        private readonly Func<bool> commentSendAvailable;
        private readonly Func<string, CancellationToken, Task> sendComment;
        private readonly List<PluginDescriptor> plugins = new List<PluginDescriptor>();
        /// <summary>
        /// Filled in AddPlugin and keyed by plugin Id, ignoring case; a lookup for an unknown Id
        /// returns the caller's fallback.
        /// </summary>
        private readonly Dictionary<string, PluginManifestText> pluginText = new Dictionary<string, PluginManifestText>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Capacity is 200. When full, a write drops the oldest queued comment instead of failing,
        /// so a burst keeps only the newest 200. SingleReader matches the single worker loop, while
        /// any thread may write.
        /// </summary>
        private readonly Channel<ChatComment> commentQueue = Channel.CreateBounded<ChatComment>(new BoundedChannelOptions(200)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });
        /// <summary>
        /// Cancelled only in Dispose; its token goes to the worker loop and, through it, to every
        /// plugin's OnCommentAsync.
        /// </summary>
        private readonly CancellationTokenSource workerCts = new CancellationTokenSource();
        private readonly Task workerTask;

        public PluginManager(AppConfig appConfig, JsonConfigStore<AppConfig> appConfigStore, Action<string> statusSink, Action<ChatComment, Image> avatarSink, Func<bool> commentSendAvailable, Func<string, CancellationToken, Task> sendComment)
        {
            this.appConfig = appConfig;
            this.appConfigStore = appConfigStore;
            this.statusSink = statusSink;
            this.avatarSink = avatarSink;
            this.commentSendAvailable = commentSendAvailable;
            this.sendComment = sendComment;
            // The worker starts here, before any plugin is loaded, so comments read before
            // LoadPlugins go to an empty list and reach no plugin.
            workerTask = Task.Run(() => ProcessCommentQueueAsync(workerCts.Token));
        }

        public event EventHandler PluginsChanged;
        public event EventHandler LanguageChanged;

        public string ConfigDirectory => AppPaths.PluginConfigRoot;
        public string LanguageCode => LanguageCatalog.Normalize(appConfig.LanguageCode);
        public IReadOnlyList<LanguageOption> LanguageOptions => LanguageCatalog.Options;
        /// <summary>
        /// Calls the supplied delegate on every read; nothing is cached.
        /// </summary>
        public bool IsCommentSendAvailable => commentSendAvailable();
        public IReadOnlyList<PluginDescriptor> Plugins => plugins;

        public void LoadPlugins()
        {
            // Old instances are disposed before the list is cleared, and the manifests are then
            // written and scanned anew.
            foreach (PluginDescriptor p in plugins) p.Plugin.Dispose();
            lock (plugins) plugins.Clear();
            pluginText.Clear();
            EnsureBundledPluginManifests();
            LoadExternalPlugins(AppPaths.PluginRoot);
            // Saved because AddPlugin adds a false entry to PluginEnabled for each Id it has not
            // seen before.
            appConfigStore.Save(appConfig);
            PluginsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void EnqueueComment(ChatComment comment)
        {
            // With DropOldest this succeeds while the channel is open; once Dispose completes the
            // writer, it returns false and the comment is discarded.
            commentQueue.Writer.TryWrite(comment);
        }

        public Task SendCommentAsync(string comment, CancellationToken cancellationToken)
        {
            return sendComment(comment, cancellationToken);
        }

        public async Task DispatchCommentAsync(ChatComment comment, CancellationToken cancellationToken)
        {
            // The worker runs through a copy, so a reload on the UI thread cannot break the loop.
            List<PluginDescriptor> enabled;
            lock (plugins) enabled = plugins.Where(p => p.Enabled).ToList();
            foreach (PluginDescriptor descriptor in enabled)
            {
                // Plugins run in turn, each awaited. An exception from one, cancellation included,
                // is reported with the plugin's localized name, and the loop goes on to the next
                // plugin.
                try { await descriptor.Plugin.OnCommentAsync(comment, cancellationToken); }
                catch (Exception ex) { SetStatus(descriptor.DisplayName(LanguageCode) + ": " + ex.Message); }
            }
        }

        public void SetEnabled(string pluginId, bool enabled)
        {
            // An unknown Id changes nothing and raises no event.
            PluginDescriptor descriptor = plugins.FirstOrDefault(p => p.Plugin.Id == pluginId);
            if (descriptor == null) return;
            descriptor.Enabled = enabled;
            // Persisted so that AddPlugin reads the choice back on the next LoadPlugins.
            appConfig.PluginEnabled[pluginId] = enabled;
            appConfigStore.Save(appConfig);
            PluginsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetStatus(string message)
        {
            statusSink(message);
        }

        public string GetPluginMetadata(string pluginId, string key, string fallback)
        {
            PluginManifestText text;
            // Both lookups use the current normalized language; this one reads the manifest's
            // Metadata section and GetPluginText reads its Strings section.
            return pluginText.TryGetValue(pluginId, out text) ? text.GetMetadata(LanguageCode, key, fallback) : fallback;
        }

        public string GetPluginText(string pluginId, string key, string fallback)
        {
            PluginManifestText text;
            return pluginText.TryGetValue(pluginId, out text) ? text.GetString(LanguageCode, key, fallback) : fallback;
        }

        /// <summary>
        /// Only raises the event: the language is read from appConfig.LanguageCode, which this
        /// method does not change.
        /// </summary>
        public void NotifyLanguageChanged()
        {
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetCommentAvatar(ChatComment comment, Image avatar)
        {
            avatarSink(comment, avatar);
        }

        public void Dispose()
        {
            // Cancelling ends the worker's wait and the token held by any running dispatch;
            // completing the writer stops new comments. The wait is capped at two seconds, and any
            // error from it is ignored.
            workerCts.Cancel();
            commentQueue.Writer.TryComplete();
            try { workerTask.Wait(TimeSpan.FromSeconds(2)); } catch { }
            foreach (PluginDescriptor p in plugins) p.Plugin.Dispose();
            workerCts.Dispose();
        }

        private async Task ProcessCommentQueueAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The outer loop waits for data and the inner loop drains everything queued. The
                // loop ends when the writer is completed and the queue is empty; cancellation
                // throws, and the catch below absorbs it.
                while (await commentQueue.Reader.WaitToReadAsync(cancellationToken))
                {
                    ChatComment comment;
                    while (commentQueue.Reader.TryRead(out comment))
                    {
                        if (comment != null) await DispatchCommentAsync(comment, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        private void AddPlugin(ICommentPlugin plugin, string source, ExternalPluginManifest manifest)
        {
            // A new Id defaults to disabled; an existing entry keeps the stored choice.
            if (!appConfig.PluginEnabled.ContainsKey(plugin.Id)) appConfig.PluginEnabled[plugin.Id] = false;
            PluginManifestText text = new PluginManifestText(manifest.Metadata, manifest.Strings);
            pluginText[plugin.Id] = text;
            // The text is registered before Initialize so the plugin can look up its strings while
            // initializing. On failure the plugin is disposed and the exception rises to
            // LoadExternalPlugins, which reports it.
            try { plugin.Initialize(this); }
            catch { plugin.Dispose(); throw; }
            lock (plugins) plugins.Add(new PluginDescriptor { Plugin = plugin, Source = source, Enabled = appConfig.PluginEnabled[plugin.Id], Text = text });
        }

        private void LoadExternalPlugins(string root)
        {
            if (!Directory.Exists(root)) return;
            // Recursive, so a plugin.json at any depth under the root is picked up.
            foreach (string manifestPath in Directory.GetFiles(root, "plugin.json", SearchOption.AllDirectories))
            {
                try
                {
                    ExternalPluginManifest manifest = JsonSerializer.Deserialize<ExternalPluginManifest>(File.ReadAllText(manifestPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (manifest == null || String.IsNullOrWhiteSpace(manifest.Assembly) || String.IsNullOrWhiteSpace(manifest.Type)) continue;
                    string dir = Path.GetDirectoryName(manifestPath) ?? root;
                    // The Assembly value is relative to the manifest's folder. For example, a
                    // generated "../../<exe>" in root/text-to-speech resolves to the folder that
                    // contains the plugin root.
                    string asmPath = Path.GetFullPath(Path.Combine(dir, manifest.Assembly));
                    // Passing false returns null instead of throwing when the type is missing, so
                    // such a manifest is skipped without a status message.
                    Type t = Assembly.LoadFrom(asmPath).GetType(manifest.Type, false);
                    if (t == null) continue;
                    ICommentPlugin plugin = Activator.CreateInstance(t) as ICommentPlugin;
                    // If two manifests give the same Id, the first one found wins and later ones
                    // are disposed and skipped.
                    if (plugin == null || plugins.Any(p => p.Plugin.Id == plugin.Id)) { plugin?.Dispose(); continue; }
                    AddPlugin(plugin, dir, manifest);
                }
                catch (Exception ex)
                {
                    while (ex.InnerException != null) ex = ex.InnerException;
                    // The message names only the plugin's folder, e.g. "comment-sender", not the
                    // full path.
                    SetStatus(String.Format(LanguageCatalog.Get(LanguageCode, "PluginLoadFailed"), Path.GetFileName(Path.GetDirectoryName(manifestPath)), ex.Message));
                }
            }
        }

        /// <summary>
        /// These three plugins live in the running assembly, and their manifests let the directory
        /// scan find them like any other plugin.
        /// </summary>
        private static void EnsureBundledPluginManifests()
        {
            WriteManifestFromTemplate("text-to-speech", "PikiTTS.Plugins.TextToSpeechPlugin");
            WriteManifestFromTemplate("comment-sender", "PikiTTS.Plugins.CommentSenderDockPlugin");
            WriteManifestFromTemplate("comment-avatars", "PikiTTS.Plugins.CommentAvatarPlugin");
        }

        private static void WriteManifestFromTemplate(string folderName, string typeName)
        {
            string dir = Path.Combine(AppPaths.PluginRoot, folderName);
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, "plugin.json");
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", folderName, "plugin.json");
            // A manifest shipped beside the app under Plugins/<folder> overwrites the user copy on
            // every load. The copy is skipped when both paths name the same file.
            if (File.Exists(source))
            {
                string sourceFull = Path.GetFullPath(source);
                string targetFull = Path.GetFullPath(target);
                if (!String.Equals(sourceFull, targetFull, StringComparison.OrdinalIgnoreCase))
                    File.Copy(source, target, true);
                return;
            }
            // With no shipped manifest, an existing user manifest is kept and only a missing one
            // is generated.
            if (File.Exists(target)) return;
            string assemblyName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            var manifest = new ExternalPluginManifest
            {
                Assembly = Path.Combine("..", "..", assemblyName),
                Type = typeName
            };
            // The generated file has Metadata and Strings left null.
            string json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(target, json);
        }

        /// <summary>
        /// Shape of plugin.json, read case-insensitively; the two nested dictionaries are handed
        /// unchanged to PluginManifestText.
        /// </summary>
        private sealed class ExternalPluginManifest
        {
            public string Assembly { get; set; } = String.Empty;
            public string Type { get; set; } = String.Empty;
            public Dictionary<string, Dictionary<string, string>> Metadata { get; set; }
            public Dictionary<string, Dictionary<string, string>> Strings { get; set; }
        }
    }
}
