/*
 * Describes one disk-usage entry and its size; Kind decides the actions offered: only "cache" can
 * be cleaned, and only "app" or "user" can be moved.
 */
namespace PCCare.Execute;

using System.ServiceProcess;

public sealed class SpaceItem
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public long Bytes { get; set; }
    public int FileCount { get; set; }
    public required string Kind { get; init; }
    public string? AppName { get; set; }
    public string SizeText => CleanupItem.FormatSize(Bytes);
    public double SizeGB => Bytes / 1024.0 / 1024 / 1024;
    public required string Advice { get; init; }

    public bool CanClean => Kind == "cache";
    public bool CanMove => Kind is "app" or "user";
}
