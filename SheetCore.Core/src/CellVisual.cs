namespace SheetCore.Core;

/// <summary>
/// Was die Kalkulation für eine Zelle anzeigen soll - bereits aufgelöst. Die Oberfläche formt
/// daraus nur noch Controls und trifft keine eigene Darstellungsentscheidung mehr.
/// </summary>
public sealed class CellVisual
{
    public string Text { get; init; } = "";
    /// <summary>
    /// Only the text decides this; a cell with a fill or borders but no text still counts as empty.
    /// </summary>
    public bool IsEmpty => Text.Length == 0;

    /// <summary>Numerischer Wert - bei Standardausrichtung rechtsbündig.</summary>
    public bool IsNumber { get; init; }
    public bool IsError { get; init; }
    public bool IsBoolean { get; init; }
    public bool HasFormula { get; init; }
    public bool HasComment { get; init; }
    /// <summary>Kommentar der Zelle für den Tooltip.</summary>
    public string? Comment { get; init; }

    /// <summary>
    /// The colours are 32-bit ARGB values with alpha in the high byte.
    /// </summary>
    public uint? FillArgb { get; init; }
    public uint? FontArgb { get; init; }
    /// <summary>
    /// These defaults of Calibri 11 pt apply whenever an initialiser leaves the font unset.
    /// </summary>
    public string FontName { get; init; } = "Calibri";
    public double FontSizePt { get; init; } = 11;
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Underline { get; init; }
    public bool Strikethrough { get; init; }
    public HAlign Horizontal { get; init; }
    /// <summary>
    /// Vertical defaults to bottom, while horizontal keeps the enum's default value.
    /// </summary>
    public VAlign Vertical { get; init; } = VAlign.Bottom;
    public bool Wrap { get; init; }
    public int Indent { get; init; }

    /// <summary>0: horizontal, 1…90: gegen den Uhrzeigersinn nach oben, 255: senkrecht.</summary>
    public int Rotation { get; init; }

    public BorderEdge Left { get; init; }
    public BorderEdge Right { get; init; }
    public BorderEdge Top { get; init; }
    public BorderEdge Bottom { get; init; }

    public bool HasBorders => Left.IsVisible || Right.IsVisible || Top.IsVisible || Bottom.IsVisible;

    /// <summary>Horizontale Ausrichtung mit aufgelöstem Standardverhalten.</summary>
    public HAlign EffectiveHorizontal => Horizontal switch
    {
        HAlign.General => IsNumber ? HAlign.Right : IsError || IsBoolean ? HAlign.Center : HAlign.Left,
        HAlign.Fill or HAlign.Justify => HAlign.Left,
        HAlign.CenterAcross => HAlign.Center,
        _ => Horizontal
    };

    /// <summary>
    /// One shared instance; its init-only properties cannot be changed after creation.
    /// </summary>
    public static CellVisual Empty { get; } = new();
}

public readonly record struct BorderEdge(BorderLine Line, uint Argb)
{
    /// <summary>
    /// Only the line style decides visibility; the colour is ignored.
    /// </summary>
    public bool IsVisible => Line != BorderLine.None;
}
