/*
 * Enumerations for alignment, paste, border, clear and formula-language choices; they carry no
 * logic, and each member's meaning rests on the code that reads it.
 */
namespace SheetCore.Core
{
    public enum HAlign { General, Left, Center, Right, Fill, Justify, CenterAcross }
    public enum VAlign { Top, Center, Bottom }

    public enum PasteMode { All, Values, Formats, Formulas, Transpose }

    public enum BorderPreset { None, All, Outside, ThickOutside, Inside, Top, Bottom, Left, Right, DoubleBottom }
    public enum BorderLine { None, Thin, Medium, Thick, Dashed, Dotted, Double, Hair }

    public enum ClearMode { Contents, Formats, All, Comments }

    public enum FormulaLanguage { English, German }
}
