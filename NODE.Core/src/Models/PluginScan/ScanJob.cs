/*
 * Tracks one scan job by Guid; both dates start at construction time in UTC, the error text starts
 * empty and the trim flag starts false.
 */
using NODE.Core.Enums;

namespace NODE.Core.Models.PluginScan;

public class ScanJob
{
    public Guid ScanJobId { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedDate { get; set; } = DateTime.UtcNow;
    public int PluginId { get; set; }
    public string ErrorMessage { get; set; } = "";
    public ScanJobStatus Status { get; set; }
    public bool ParametersTrimmedTo128 { get; set; } = false;
}
