/*
 * Loads the view's XAML, then sets its own new EnviarProdutosViewModel as data context.
 */
using Avalonia.Controls;
using LorviLor.ViewModels;

namespace LorviLor.Views
{
    public partial class EnviarProdutosView : UserControl
    {
        public EnviarProdutosView()
        {
            InitializeComponent();
            DataContext = new EnviarProdutosViewModel();
        }
    }
}
