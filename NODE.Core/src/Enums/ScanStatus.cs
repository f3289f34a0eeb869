/*
 * Eight scan states, from Found (0) to Deleted (7).
 */
namespace NODE.Core.Enums;

public enum ScanStatus
{
    Found,
    Queued,
    Scanning,
    Scanned,
    ScannedWithError,
    Parsed,
    ParsedWithError,
    Deleted
}
