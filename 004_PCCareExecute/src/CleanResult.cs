/*
 * Counters and messages for one cleaning run or dry run; FreedText formats FreedBytes through
 * CleanupItem.FormatSize.
 */
namespace PCCare.Execute;

/// <summary>一次清理（或预演）的结果。</summary>
public sealed class CleanResult
{
    public bool DryRun { get; init; }
    public List<string> Messages { get; } = new();
    public int DeletedFiles { get; set; }
    public int FailedFiles { get; set; }
    public int SkippedFiles { get; set; }
    public int QuarantinedFiles { get; set; }
    public long FreedBytes { get; set; }
    public string FreedText => CleanupItem.FormatSize(FreedBytes);
}
