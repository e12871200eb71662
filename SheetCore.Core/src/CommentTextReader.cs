using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SheetCore.Core;

/// <summary>
/// Liest Kommentartexte, die ohne Formatierungsläufe gespeichert sind (<c>&lt;text&gt;&lt;t&gt;…&lt;/t&gt;&lt;/text&gt;</c>,
/// wie andere Programme sie schreiben). ClosedXML liest nur die Läufe und ließe solche Kommentare leer.
/// </summary>
internal static class CommentTextReader
{
    /// <summary>Blattname, Zelladresse und Text jedes solchen Kommentars; ein nicht lesbares Paket liefert keine.</summary>
    public static List<(string Sheet, string Cell, string Text)> Read(Stream stream)
    {
        List<(string, string, string)> result = new();
        try
        {
            using SpreadsheetDocument doc = SpreadsheetDocument.Open(stream, false);
            WorkbookPart? wb = doc.WorkbookPart;
            foreach (Sheet s in wb?.Workbook?.Sheets?.Elements<Sheet>() ?? [])
            {
                if (s.Name?.Value is not { } name || s.Id?.Value is not { } id || !wb!.TryGetPartById(id, out var part)) continue;
                CommentList? list = (part as WorksheetPart)?.WorksheetCommentsPart?.Comments?.CommentList;
                foreach (Comment c in list?.Elements<Comment>() ?? [])
                    if (c.Reference?.Value is { } cell && c.CommentText is { } text
                        && !text.Elements<Run>().Any() && text.Text?.Text is { Length: > 0 } plain)
                        result.Add((name, cell, plain));
            }
        }
        catch { /* nicht lesbares Paket: die Texte von ClosedXML bleiben */ }
        return result;
    }
}
