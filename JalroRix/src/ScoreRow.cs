using System.ComponentModel;
using System.Windows.Media;

namespace JalroRix;

/// <summary>
/// One team's result in the round shown. The window keeps its bound rows and copies each reply
/// into them with ApplyFrom, so every value a cell shows raises PropertyChanged.
/// </summary>
public sealed class ScoreRow : INotifyPropertyChanged
{
    private bool _doublePoints;
    private int _bonusScore;
    private string _bonusScoreText = string.Empty;
    private bool _bonusReady;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string TeamId { get; set; } = string.Empty;
    public string TeamName { get; set; } = string.Empty;
    public int TeamNumber { get; set; }
    public bool Entered { get; set; }
    /// <summary>
    /// The host's word for the result: "Correct", "Incorrect", a bonus amount, or that nothing is
    /// entered yet.
    /// </summary>
    public string EnteredMarker { get; set; } = string.Empty;
    public Brush EnteredMarkerBrush => !Entered ? Brushes.Gray : IsIncorrect ? Brushes.Firebrick : Brushes.ForestGreen;
    public Brush ScoreButtonBrush => !Entered ? Brushes.WhiteSmoke : IsIncorrect ? Brushes.Firebrick : Brushes.ForestGreen;
    public Brush ScoreButtonForeground => Entered ? Brushes.White : Brushes.Black;
    public bool DoublePointsAvailable { get; set; }
    public int TotalScore { get; set; }
    public bool WordBonusApplied { get; set; }
    public int DisplayIndex { get; set; }

    public bool DoublePoints
    {
        get => _doublePoints;
        set { _doublePoints = value; Changed(nameof(DoublePoints)); }
    }

    /// <summary>
    /// A new amount shows in the bonus box unless the box already reads it, so a wagered or capped
    /// amount appears while an emptied box (amount 0) stays empty.
    /// </summary>
    public int BonusScore
    {
        get => _bonusScore;
        set
        {
            _bonusScore = value;
            Changed(nameof(BonusScore));
            var shown = int.TryParse(_bonusScoreText.Trim(), out var text) && text == value;
            if (!shown && !(value == 0 && string.IsNullOrWhiteSpace(_bonusScoreText))) BonusScoreText = value.ToString();
        }
    }

    public string BonusScoreText
    {
        get => _bonusScoreText;
        set { _bonusScoreText = value ?? string.Empty; Changed(nameof(BonusScoreText)); }
    }

    /// <summary>
    /// True while the row holds a bonus the host has entered but not yet saved.
    /// </summary>
    public bool BonusReady
    {
        get => _bonusReady;
        set { _bonusReady = value; Changed(nameof(BonusReady)); }
    }

    private bool IsIncorrect => string.Equals(EnteredMarker, "Incorrect", StringComparison.OrdinalIgnoreCase);

    public void ApplyFrom(ScoreRow other)
    {
        TeamId = other.TeamId;
        TeamName = other.TeamName;
        TeamNumber = other.TeamNumber;
        Entered = other.Entered;
        EnteredMarker = other.EnteredMarker;
        DoublePointsAvailable = other.DoublePointsAvailable;
        TotalScore = other.TotalScore;
        WordBonusApplied = other.WordBonusApplied;
        DisplayIndex = other.DisplayIndex;
        _doublePoints = other.DoublePoints;
        _bonusScore = other.BonusScore;
        _bonusScoreText = other.BonusScoreText;
        _bonusReady = other.BonusReady;
        // An empty name tells the bindings that every property changed.
        Changed(string.Empty);
    }

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
