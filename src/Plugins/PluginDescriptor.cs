/*
 * Pairs a loaded plugin with its source, enabled flag and manifest text, taking localized names
 * and descriptions from the manifest before the plugin's own.
 */
namespace PikiTTS.Plugins
{
	public sealed class PluginDescriptor
	{
		public ICommentPlugin Plugin { get; set; }
		public string Source { get; set; } = string.Empty;
		public bool Enabled { get; set; }
		public PluginManifestText Text { get; set; } = PluginManifestText.Empty;

		/// <summary>
		/// nameof yields the literal key "DisplayName", and the plugin's own name is the fallback.
		/// </summary>
		public string DisplayName(string languageCode) => Text.GetMetadata(languageCode, nameof(Plugin.DisplayName), Plugin.DisplayName);
		public string Description(string languageCode) => Text.GetMetadata(languageCode, nameof(Plugin.Description), Plugin.Description);
		public override string ToString() => Plugin.DisplayName;
	}
}
