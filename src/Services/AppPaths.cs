using System;
using System.IO;

namespace PikiTTS.Services;

/// <summary>
/// Plugins and settings live beside the exe, so the bundled manifests can point at it with
/// "../../".
/// </summary>
public static class AppPaths
{
    public static string PluginRoot => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
    public static string ConfigRoot => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
    public static string PluginConfigRoot => Path.Combine(ConfigRoot, "Plugins");
    public static string AppConfigPath => Path.Combine(ConfigRoot, "app.json");
}
