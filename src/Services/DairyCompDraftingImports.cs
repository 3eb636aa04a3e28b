namespace AutomaticHekControl.Services;

/// <summary>
/// The drafting rows imported from DairyComp CSV files, each kept with the time window it was imported for.
/// </summary>
public class DairyCompDraftingImports
{
    public record Row(DateTimeOffset StartTime, DateTimeOffset EndTime, string[] Fields);

    private readonly List<Row> rows = new();

    public IReadOnlyList<Row> Rows
    {
        get { lock (rows) return rows.ToList(); }
    }

    /// <summary>
    /// Adds each non-empty line of the CSV as a row of comma-separated fields, after removing all
    /// earlier rows when overwrite is set. Returns the number of rows imported.
    /// </summary>
    public int Import(TextReader csv, DateTimeOffset startTime, DateTimeOffset endTime, bool overwrite)
    {
        var imported = new List<Row>();
        for (var line = csv.ReadLine(); line != null; line = csv.ReadLine())
        {
            if (line.Trim().Length > 0)
            {
                imported.Add(new Row(startTime, endTime, line.Split(',')));
            }
        }
        lock (rows)
        {
            if (overwrite)
            {
                rows.Clear();
            }
            rows.AddRange(imported);
        }
        return imported.Count;
    }
}
