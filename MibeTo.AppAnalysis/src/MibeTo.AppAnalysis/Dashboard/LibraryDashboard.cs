using MibeTo.AppAnalysis.Model;

namespace MibeTo.AppAnalysis.Dashboard;

/// <summary>
/// The dashboard of one library, computed deterministically from a snapshot and a set of
/// thresholds.
/// </summary>
public sealed record LibraryDashboard
{
    /// <summary>
    /// Gets an analysis snapshot with the information of the analysis session.
    /// </summary>
    public required AnalysisSnapshot Snapshot { get; init; }

    /// <summary>
    /// Gets the information about the analysed library.
    /// </summary>
    public LibraryFacts Library { get; init; } = null!;

    /// <summary>
    /// Gets Thesholds to typify green, yellow or red in the indicators.
    /// </summary>
    public DashboardThresholds Thresholds { get; init; } = DashboardThresholds.Default;

    /// <summary>
    /// Gets an eventual filter of the cards in accordance a defined area. A null or empty value
    /// indicates the dashboard by library.
    /// </summary>
    public string? Area { get; init; }

    /// <summary>
    /// Gets the objects of the analysis that does not belong to the filtered area; that are the
    /// objects of others areas plus the objects without an assigned area.
    /// </summary>
    public int ObjectsOutsideArea { get; init; }

    /// <summary>
    /// Gets a value indicating if the dashboard has been filtered by an area.
    /// </summary>
    public bool IsFiltered => !string.IsNullOrEmpty(Area);

    /// <summary>
    /// Gets the cards of the magnitudes.
    /// </summary>
    public IReadOnlyList<DashboardCard> Cards { get; init; } = [];

    /// <summary>
    /// Gets the charts of the dashboard.
    /// </summary>
    public IReadOnlyList<ChartData> Charts { get; init; } = [];

    /// <summary>
    /// Gets the findings of the health.
    /// </summary>
    public IReadOnlyList<DashboardFinding> Findings { get; init; } = [];

    /// <summary>
    /// Gets the details of the dashboard, indexed by identifier.
    /// </summary>
    public IReadOnlyDictionary<DetailListId, DetailList> Details { get; init; } =
        new Dictionary<DetailListId, DetailList>();

    /// <summary>
    /// Gets the information of the analysis that is not still complete.
    /// </summary>
    public AnalysisScope MissingScope => Snapshot.RequestedScope & ~Snapshot.CompletedScope;

    /// <summary>
    /// Gets the chart with the indicated identifier.
    /// </summary>
    public ChartData? Chart(ChartId id) => Charts.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Gets the detail with the indicated identifier.
    /// </summary>
    public DetailList? Detail(DetailListId id) =>
        Details.TryGetValue(id, out DetailList? list) ? list : null;
}
