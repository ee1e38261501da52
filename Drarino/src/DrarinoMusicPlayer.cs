using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using JalroRix;

namespace Drarino;

/// <summary>
/// Plays the audio files of the host's music folder in name order, going round the list, with the
/// fade times of the saved fade options.
/// </summary>
internal sealed class DrarinoMusicPlayer
{
    private static readonly string[] AudioExtensions = [".mp3", ".wav", ".wma", ".m4a", ".aac", ".flac"];
    private readonly MediaPlayer _player = new();
    private readonly DispatcherTimer _fade = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private MusicFadeOptionsState _fadeOptions = MusicFadeOptionsState.LoadCurrent();
    private string[] _tracks = [];
    private int _index;
    private bool _loaded;
    private bool _paused;
    /// <summary>
    /// Volume added each tick: above 0 while fading in, below 0 while fading out to a stop.
    /// </summary>
    private double _fadeStep;

    internal DrarinoMusicPlayer()
    {
        _player.MediaEnded += (_, _) => Move(1);
        _fade.Tick += (_, _) => FadeTick();
    }

    /// <summary>
    /// Raised with the new track's name, or an empty one when nothing plays any more.
    /// </summary>
    internal event Action<string>? TrackChanged;

    /// <summary>
    /// The name of the track that is playing or paused; empty when none is.
    /// </summary>
    internal string CurrentTrack => _loaded ? Path.GetFileNameWithoutExtension(_tracks[_index]) : string.Empty;

    internal void SetFolder(string folder)
    {
        Close();
        _tracks = Directory.Exists(folder)
            ? Directory.GetFiles(folder)
                .Where(file => AudioExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                .OrderBy(file => Path.GetFileName(file), StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : [];
        _index = 0;
    }

    internal void Run(string command, string? value)
    {
        switch (command)
        {
            case "music_play":
                Play();
                break;
            case "music_pause":
                if (!_loaded) return;
                _fade.Stop();
                _player.Pause();
                _paused = true;
                break;
            case "music_stop":
                if (_paused) Close();
                else if (_loaded) StartFade(_fadeOptions.FadeOutSeconds, -1);
                break;
            case "music_next":
                Move(1);
                break;
            case "music_previous":
                Move(-1);
                break;
            case "music_fade_options":
                _fadeOptions = MusicFadeOptionsState.FromCommandValue(value ?? string.Empty) ?? _fadeOptions;
                break;
        }
    }

    /// <summary>
    /// Resumes a paused track, or opens the current one, and fades it in.
    /// </summary>
    private void Play()
    {
        if (_tracks.Length == 0) return;
        if (!_loaded)
        {
            _player.Open(new Uri(_tracks[_index]));
            _loaded = true;
            _player.Volume = 0;
            TrackChanged?.Invoke(CurrentTrack);
        }
        _paused = false;
        _player.Play();
        StartFade(_fadeOptions.FadeInSeconds, 1);
    }

    /// <summary>
    /// Goes round the list; a track that was playing (or just ended) is followed by the new one.
    /// </summary>
    private void Move(int delta)
    {
        if (_tracks.Length == 0) return;
        var playing = _loaded && !_paused;
        Close();
        _index = (_index + delta + _tracks.Length) % _tracks.Length;
        if (playing) Play();
    }

    private void StartFade(double seconds, int direction)
    {
        // A fade of 0 seconds ends on the first tick.
        _fadeStep = direction * (seconds <= 0 ? 1 : _fade.Interval.TotalSeconds / seconds);
        _fade.Start();
    }

    private void FadeTick()
    {
        _player.Volume = Math.Clamp(_player.Volume + _fadeStep, 0, 1);
        if (_fadeStep > 0 && _player.Volume >= 1) _fade.Stop();
        else if (_fadeStep < 0 && _player.Volume <= 0) Close();
    }

    private void Close()
    {
        _fade.Stop();
        var wasLoaded = _loaded;
        _player.Close();
        _loaded = _paused = false;
        if (wasLoaded) TrackChanged?.Invoke(string.Empty);
    }
}
