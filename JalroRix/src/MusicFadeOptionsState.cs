using System.IO;
using System.Text.Json;

namespace JalroRix;

/// <summary>
/// How long the host's music fades in on play and out on stop. The last saved options are kept as
/// JSON in the user's local application data folder, and the same JSON is the value of the
/// host's music_fade_options command.
/// </summary>
public sealed class MusicFadeOptionsState
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarino", "music-fade-options.json");

    public double FadeInSeconds { get; set; } = 2;
    public double FadeOutSeconds { get; set; } = 3;

    /// <summary>
    /// The saved options, or the defaults when none were saved or the file can't be read.
    /// </summary>
    public static MusicFadeOptionsState LoadCurrent()
    {
        try { return FromCommandValue(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public static MusicFadeOptionsState? FromCommandValue(string value) => JsonSerializer.Deserialize<MusicFadeOptionsState>(value);

    public void SaveCurrent()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, ToCommandValue());
    }

    public string ToCommandValue() => JsonSerializer.Serialize(this);
}
