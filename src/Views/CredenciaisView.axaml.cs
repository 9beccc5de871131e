/*
 * Avalonia control that loads its markup and binds to a fresh CredenciaisViewModel.
 */
using Avalonia.Controls;
using LorviLor.ViewModels;

namespace LorviLor.Views
{
    public  partial class CredenciaisView : UserControl
    {
        public CredenciaisView()
        {
            InitializeComponent();
            // Each view instance gets its own view model, so views share no state.
            DataContext = new CredenciaisViewModel();
        }
    }
}
