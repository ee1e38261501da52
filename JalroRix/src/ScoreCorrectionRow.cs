using System.ComponentModel;
using System.Windows.Media;

namespace JalroRix;

/// <summary>
/// One team in the score-correction grid. What the host types sets CorrectionAmount; Enter makes a
/// non-zero amount ready, and only a ready amount counts in CorrectedTotal and is saved.
/// </summary>
public sealed class ScoreCorrectionRow : INotifyPropertyChanged
{
    private int _correctionAmount;
    private string _correctionAmountText = string.Empty;
    private bool _correctionReady;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string TeamId { get; set; } = string.Empty;
    public int TeamNumber { get; set; }
    public string TeamName { get; set; } = string.Empty;
    public int TotalScore { get; set; }
    public bool WordBonusApplied { get; set; }
    public int DisplayIndex { get; set; }
    public int CorrectedTotal => TotalScore + (CorrectionReady ? CorrectionAmount : 0);
    public string CorrectionStatus => CorrectionReady ? $"Ready {CorrectionAmount:+#;-#}" : string.Empty;
    public Brush CorrectionStatusBrush => CorrectionReady ? Brushes.DarkOrange : Brushes.Gray;

    /// <summary>
    /// Set in code, the amount shows in the box, and 0 as an empty box.
    /// </summary>
    public int CorrectionAmount
    {
        get => _correctionAmount;
        set
        {
            _correctionAmount = value;
            _correctionAmountText = value == 0 ? string.Empty : value.ToString();
            Changed(nameof(CorrectionAmount), nameof(CorrectionAmountText));
        }
    }

    /// <summary>
    /// Bound two-way to the box: text that is not a whole number counts as 0.
    /// </summary>
    public string CorrectionAmountText
    {
        get => _correctionAmountText;
        set
        {
            _correctionAmountText = value ?? string.Empty;
            _correctionAmount = int.TryParse(_correctionAmountText.Trim(), out var amount) ? amount : 0;
            Changed(nameof(CorrectionAmount), nameof(CorrectionAmountText));
        }
    }

    public bool CorrectionReady
    {
        get => _correctionReady;
        set { _correctionReady = value; Changed(nameof(CorrectionReady)); }
    }

    private void Changed(params string[] names)
    {
        foreach (var name in names.Append(nameof(CorrectionStatus)).Append(nameof(CorrectionStatusBrush)).Append(nameof(CorrectedTotal)))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
