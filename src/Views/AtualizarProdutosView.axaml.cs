/*
 * Code-behind for a user control that loads its markup and tells its view model to clean up when
 * the control leaves the visual tree.
 */
namespace LorviLor.Views;

using Avalonia.Controls;
using LorviLor.ViewModels;

public partial class AtualizarProdutosView : UserControl
{
    public AtualizarProdutosView()
    {
        InitializeComponent();
        // Cleanup when detached from visual tree
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnDetachedFromVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Cleanup is skipped when DataContext is null or of another type.
        if (DataContext is AtualizarProdutosViewModel vm)
        {
            vm.Cleanup();
        }
    }
}
