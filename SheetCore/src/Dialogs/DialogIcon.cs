/*
 * A single enumeration of four icon kinds that a dialog can specify.
 */
namespace SheetCore.Dialogs;

public enum DialogIcon { Info, Warning, Error, Question }
