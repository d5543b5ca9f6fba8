/*
 * Holds one drive's name, total and free gigabytes, and used percentage.
 */
namespace Sentinel.StreamDeck;

internal sealed record DriveView(string Name, double TotalGb, double FreeGb, double UsedPercent);
