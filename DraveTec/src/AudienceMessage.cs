/*
 * Holds the content and styling for one audience-facing message in a single mutable object:
 * command and state strings, round, category and question text, colours, fonts, media volume,
 * scoreboard layout, and the team list, with no logic of its own.
 */
using System.Collections.Generic;

namespace DraveTec;

internal sealed class AudienceMessage
{
    /// <summary>
    /// Every string property here and below stays null until assigned, and nothing restricts its
    /// value.
    /// </summary>
    public string Command { get; set; }
    public string State { get; set; }
    public string RoundInfo { get; set; }
    public string Category { get; set; }

    public string TimerText { get; set; }
    public string TimerColor { get; set; }
    public string RoundColor { get; set; }
    public string CategoryColor { get; set; }
    public string QuestionColor { get; set; }
    public string AnswerColor { get; set; }

    public string Question { get; set; }
    public string CorrectAnswer { get; set; }
    public string ImagePath { get; set; }
    /// <summary>
    /// Defaults take effect only when a value is left unset: font size 40, volume 50.
    /// </summary>
    public int TextFontSize { get; set; } = 40;
    public int MediaVolume { get; set; } = 50;
    public string TextForegroundColor { get; set; }
    public string TextBackgroundColor { get; set; }
    public string TextFontFamily { get; set; }
    public string TextAlignment { get; set; }
    public string TextShadowColor { get; set; }
    public bool TextShadowEnabled { get; set; }

    public string ScoreboardTitle { get; set; }
    public bool ShowAllRankings { get; set; }
    public bool ShowRankArrows { get; set; } = true;
    public string ScoreboardTitleColor { get; set; }
    public string ScoreboardFontFamily { get; set; }
    /// <summary>
    /// The scoreboard sizing values default to 14, 15, 4 and 4.
    /// </summary>
    public double ScoreboardFontSize { get; set; } = 14;
    public double ScoreboardCellWidthPercent { get; set; } = 15;
    public double ScoreboardVerticalPadding { get; set; } = 4;
    public double ScoreboardHorizontalPadding { get; set; } = 4;
    /// <summary>
    /// These four colour arrays are null unless assigned, and no length or pairing between them is
    /// enforced.
    /// </summary>
    public string[] ScoreboardRankForegrounds { get; set; }
    public string[] ScoreboardRankBackgrounds { get; set; }
    public string[] ScoreboardAlternateForegrounds { get; set; }
    public string[] ScoreboardAlternateBackgrounds { get; set; }
    public int RevealRank { get; set; }
    public bool FinalReveal { get; set; }
    /// <summary>
    /// No list is created by default, so Teams is null until set.
    /// </summary>
    public List<AudienceTeam> Teams { get; set; }

    public bool ShowPositionSuffix { get; set; } = true;
}
