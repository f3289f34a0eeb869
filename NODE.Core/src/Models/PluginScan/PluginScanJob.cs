/*
 * Records one queued plugin scan: the path, capped at 1024 characters, plus status, error text,
 * bundle flag, scanner id, time and an optional session.
 */
using NODE.Core.Enums;
using System.ComponentModel.DataAnnotations;

namespace NODE.Core.Models.PluginScan;

public class PluginScanJob
{
    [Key]
    public int Id { get; set; }
    [StringLength(1024)]
    public required string PluginPath { get; set; }
    public string? PluginSystemVersion { get; set; }
    public ScanStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsBundle { get; set; } = false;
    public int ScannerId { get; set; }
    public DateTime Timestamp { get; set; }
    public Guid? SessionId { get; set; }
    
    /// <summary>
    /// Copies all nine properties; each is a value type or an immutable string, so the copy can be
    /// changed without affecting the original.
    /// </summary>
    public PluginScanJob Clone()
    {
        return new PluginScanJob
        {
            Id = Id,
            PluginPath = PluginPath,
            Status = Status,
            ErrorMessage = ErrorMessage,
            IsBundle = IsBundle,
            ScannerId = ScannerId,
            Timestamp = Timestamp,
            PluginSystemVersion = PluginSystemVersion,
            SessionId = SessionId
        };
    }
}
