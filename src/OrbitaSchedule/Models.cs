using System.Runtime.InteropServices;

namespace OrbitaSchedule;

/// <summary>Una fila de la planilla del torneo.</summary>
public class Tournament
{
    /// <summary>
    /// The Id is generated per new instance. A deserialized row keeps its stored value unless none
    /// is present.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Date { get; set; } = DateTime.Today;
    public string Time { get; set; } = "13:00";
    public string Name { get; set; } = "Nuevo torneo";
    public int Entries { get; set; } = 1;
    public string Status { get; set; } = "Por abrir";
    // Native amounts are never rewritten by a downloaded rate. USD is fixed in code,
    // so a damaged USD entry cannot poison totals while foreign rates are unavailable.
    public string Currency { get; set; } = "USD";
    /// <summary>
    /// Nullable, so it may come back null from stored JSON.
    /// </summary>
    public string? Room { get; set; } = "";
    public decimal BuyIn { get; set; }
    /// <summary>
    /// Null means the result is unconfirmed. The summary withholds the ITM rate while any finished
    /// row has cash but a null value here.
    /// </summary>
    public bool? PrizeItm { get; set; }
    public decimal Cash { get; set; }
    public int Place { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string ImportWarning { get; set; } = "";
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string SessionId { get; set; } = "";
}

/// <summary>Posición en píxeles del OCR para separar nombre, hora y buy-in.</summary>
public record ImportColumns
{
    public double NameLeft { get; set; }
    public double NameRight { get; set; }
    /// <summary>
    /// -1 leaves the time column unset, unlike the name and buy-in bounds, which default to 0.
    /// </summary>
    public double TimeLeft { get; set; } = -1;
    public double TimeRight { get; set; } = -1;
    public double BuyLeft { get; set; }
    public double BuyRight { get; set; }
    /// <summary>
    /// A shallow copy is enough because every member is a double.
    /// </summary>
    public ImportColumns Copy() => (ImportColumns)MemberwiseClone();
}

public class FinalTablePrize
{
    public int Place { get; set; }
    public decimal Prize { get; set; }
    public string Bounty { get; set; } = "";
}

/// <summary>Configuración y grilla independientes del dispositivo.</summary>
public class Settings
{
    public int FinalTableRemaining { get; set; }
    public bool FinalTableEnabled { get; set; }
    public bool AutoStartByTime { get; set; } = false;
    public string FinalTableName { get; set; } = "";
    public string FinalTableSession { get; set; } = "";
    public List<FinalTablePrize> FinalTablePrizes { get; set; } = [];
    /// <summary>
    /// The default value is also the room name ReadRoom is given in the verification run.
    /// </summary>
    public string ImportRoom { get; set; } = "Automático";
    // External rates may bridge the next launch but must never be required for USD math.
    public Dictionary<string, decimal> UsdRates { get; set; } = new() { ["USD"] = 1m };
    public DateTime? FxUpdatedUtc { get; set; }
    public bool OverlayAlternate { get; set; }
    public int OverlaySummarySeconds { get; set; } = 10;
    public int OverlayGridSeconds { get; set; } = 10;
    public Dictionary<string, ImportColumns> ImportProfiles { get; set; } = new();
    /// <summary>
    /// Each new Settings starts its own session; a loaded file replaces this with its stored value.
    /// </summary>
    public string CurrentSessionId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime SessionStarted { get; set; } = DateTime.Now;
    public List<Tournament> Tournaments { get; set; } = new();
}
