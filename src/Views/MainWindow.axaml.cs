/*
 * Avalonia window code-behind whose constructor only loads the window's markup-defined layout.
 */
using Avalonia.Controls;

namespace LorviLor.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
