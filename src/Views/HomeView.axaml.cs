/*
 * Loads the home control's layout and gives it a new view model.
 */
using Avalonia.Controls;
using LorviLor.ViewModels;

namespace LorviLor.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
        // Each HomeView instance gets its own view model, not a shared one.
        DataContext = new HomeViewModel();
    }
}
