// A stand-in for the members of the framework's System.Speech that the app calls, for Mono,
// which has none. It hands the work to espeak-ng: the installed voices come from
// `espeak-ng --voices`, and since these machines have no sound device each utterance is written
// as a numbered WAV file, with the SSML it was given beside it, into the folder named by the
// environment variable PIKITTS_SPEECH_DIR (default: "speech" beside the exe).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace System.Speech.Synthesis;

public sealed class SpeechSynthesizer : IDisposable
{
    /// <summary>
    /// -10 to 10, as the framework's; 0 is espeak-ng's 175 words a minute.
    /// </summary>
    public int Rate { get; set; }

    /// <summary>
    /// 0 to 100, passed on as espeak-ng's amplitude.
    /// </summary>
    public int Volume { get; set; } = 100;

    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
    {
        List<InstalledVoice> voices = new();
        string[] lines = Run("--voices").Split('\n');
        // Columns: Pty Language Age/Gender VoiceName File Other Languages.
        for (int i = 1; i < lines.Length; i++)
        {
            string[] columns = lines[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (columns.Length < 4) continue;
            try { voices.Add(new InstalledVoice(new VoiceInfo(columns[3], new CultureInfo(columns[1])))); }
            catch (CultureNotFoundException) { }
        }
        return voices.AsReadOnly();
    }

    public void SpeakSsml(string textToSpeak)
    {
        string dir = Environment.GetEnvironmentVariable("PIKITTS_SPEECH_DIR") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "speech");
        Directory.CreateDirectory(dir);
        string name = Path.Combine(dir, (Directory.GetFiles(dir, "*.wav").Length + 1).ToString("D5"));
        File.WriteAllText(name + ".ssml", textToSpeak);
        Run("-m -s " + (175 + Rate * 10) + " -a " + Volume + " -w \"" + name + ".wav\" -f \"" + name + ".ssml\"");
    }

    public void Dispose() { }

    private static string Run(string arguments)
    {
        using Process process = Process.Start(new ProcessStartInfo("espeak-ng", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}

public sealed class InstalledVoice
{
    internal InstalledVoice(VoiceInfo voiceInfo) => VoiceInfo = voiceInfo;

    public VoiceInfo VoiceInfo { get; }
}

public sealed class VoiceInfo
{
    internal VoiceInfo(string name, CultureInfo culture)
    {
        Name = name;
        Culture = culture;
    }

    public string Name { get; }
    public CultureInfo Culture { get; }
}
