/*
 * Avalonia user control code-behind whose constructor only loads the control's markup-defined
 * layout.
 */
using Avalonia.Controls;

namespace LorviLor.Views;

public partial class LogoView : UserControl
{
    public LogoView()
    {
        InitializeComponent();
    }
}
