/*
 * Holds one display row: title, reason, action label, colours and optional target.
 */
namespace PCCare.App;

public sealed record RecRow(string Title, string Reason, string ActionLabel, string ColorHex, string SeverityText, string SeverityBg, string Target = "");
