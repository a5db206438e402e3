using Avalonia.Controls;

namespace JalteTia.App.Dialogs;

public sealed partial class PointerInputSettingsWindow
{
    // The radios the constructor builds and Apply reads back.
    private readonly RadioButton absIdenticalDecimal;
    private readonly RadioButton absIdenticalTypical;
    private readonly RadioButton polXy;
    private readonly RadioButton polRel;
    private readonly RadioButton[] visibility;
}
