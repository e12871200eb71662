/*
 * Declares an enum with four values (Info, Question, Warning, Error) that classifies dialogs.
 */
using Avalonia.Controls;
using Material.Icons;
using SheetCore.App.Controls;

namespace Peldevio.Ui;

public enum DialogKind { Info, Question, Warning, Error }
