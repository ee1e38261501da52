using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Drarino;

/// <summary>
/// The host's settings, kept as JSON in %LocalAppData%\Drarino\settings.json.
/// </summary>
internal sealed class DrarinoSettings
{
    internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarino");
    private static string FilePath => Path.Combine(Folder, "settings.json");

    public string QuestionSetPath { get; set; } = string.Empty;
    public string MusicFolder { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string Event { get; set; } = string.Empty;
    public string Venue { get; set; } = string.Empty;
    public List<string> TeamNames { get; set; } = new();

    /// <summary>
    /// The saved settings, or new ones when none were saved or the file can't be read.
    /// </summary>
    internal static DrarinoSettings Load()
    {
        try { return JsonSerializer.Deserialize<DrarinoSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    internal void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
