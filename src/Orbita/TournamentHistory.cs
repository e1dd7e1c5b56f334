using System.Globalization;
using System.Text.RegularExpressions;

namespace Orbita;

#region src/OrbitaAssistant/Domain/TournamentHistory.cs

public sealed class HistoryTournament
{
    public string Key { get; set; } = "";
    public DateTime Started { get; set; }
    public string Name { get; set; } = "";
    public int Players { get; set; }
    public int Position { get; set; }
    public int Reentries { get; set; }
    public decimal BuyIn { get; set; }
    public decimal Fee { get; set; }
    public string Currency { get; set; } = "";
    public decimal Cash { get; set; }
    public decimal Tickets { get; set; }
    public bool Advanced { get; set; }
    public bool? Itm { get; set; }
    public bool? FinalTable { get; set; }
    public bool? Turbo { get; set; }
    /// <summary>Línea oficial original, conservada íntegra.</summary>
    public string Raw { get; set; } = "";
    public int Entries => 1 + Reentries;
    /// <summary>
    /// Every re-entry pays the buy-in again. Example: 10 with 2 re-entries costs 30.
    /// </summary>
    public decimal Cost => BuyIn * Entries;
    public decimal Rake => Fee * Entries;
    /// <summary>
    /// Net counts only cash against the buy-ins; fees and tickets are left out.
    /// </summary>
    public decimal Net => Cash - Cost;
    public string Day => Started.ToString("dd/MM/yyyy");
    /// <summary>
    /// Sortable day: the smallest and largest keys are the first and last days.
    /// </summary>
    public string DateKey => Started.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public string Result => $"{Position:N0} / {Players:N0}";
    public string Speed => Regex.IsMatch(Name, "Hyper", RegexOptions.IgnoreCase) ? "Hyper" : Regex.IsMatch(Name, "Turbo", RegexOptions.IgnoreCase) ? "Turbo" : "Regular";
    /// <summary>
    /// Example: with 1,000 players, finishing 901st or worse is early and 100th or better is late.
    /// </summary>
    public bool Early => Position > Players * 0.9m;
    public bool Late => Position <= Players * 0.1m;
}

public sealed class HistoryBook
{
    public int Version { get; set; } = 1;
    public List<HistoryTournament> Tournaments { get; set; } = [];
    public Dictionary<string, decimal> Hours { get; set; } = [];
}

public sealed class HistoryImport
{
    public List<HistoryTournament> Added = [];
    public List<string> Issues = [];
    public int Duplicates;
}

#endregion
