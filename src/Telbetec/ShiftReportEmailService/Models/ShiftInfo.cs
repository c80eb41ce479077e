/*
 * Carries the current, previous, next and last shift as flat property groups, filled by the
 * helper's shift lookups. When an object comes from a lookup by shift id, the Current group
 * describes that shift: Worker measures its send delay from CurrentEnd, and ResendCommand logs the
 * Current date, shift and crew.
 */
namespace Telbetec.ShiftReportEmailService.Models;

public class ShiftInfo
{
    // Current
    public int CurrentShiftId { get; set; }
    public DateTime CurrentProductionDate { get; set; }
    public int CurrentProductionShift { get; set; }
    public string CurrentShift { get; set; }
    public string CurrentCrew { get; set; }
    public DateTime CurrentStart { get; set; }
    /// <summary>
    /// Worker subtracts this from DateTime.UtcNow to decide whether the configured delay has
    /// passed.
    /// </summary>
    public DateTime CurrentEnd { get; set; }

    // Previous
    public int PreviousShiftId { get; set; }
    public DateTime PreviousProductionDate { get; set; }
    public int PreviousProductionShift { get; set; }
    public string PreviousShift { get; set; }
    public string PreviousCrew { get; set; }
    /// <summary>
    /// Unlike CurrentStart and CurrentEnd, the start and end of the neighbouring shifts are
    /// nullable, so readers must handle missing values.
    /// </summary>
    public DateTime? PreviousStart { get; set; }
    public DateTime? PreviousEnd { get; set; }

    // Next
    public int NextShiftId { get; set; }
    public DateTime NextProductionDate { get; set; }
    public int NextProductionShift { get; set; }
    public string NextShift { get; set; }
    public string NextCrew { get; set; }
    public DateTime? NextStart { get; set; }
    public DateTime? NextEnd { get; set; }

    // Last
    public int LastShiftId { get; set; }
    public DateTime LastProductionDate { get; set; }
    public int LastProductionShift { get; set; }
    public string LastShift { get; set; }
    public string LastCrew { get; set; }
    public DateTime? LastStart { get; set; }
    public DateTime? LastEnd { get; set; }
}
