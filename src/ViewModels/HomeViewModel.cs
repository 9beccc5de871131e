/*
 * Holds the control shown in the main area, starting with LogoView. Each command assigns a newly
 * built view, so reopening a screen never reuses the previous instance. Only AtualizarProdutosView
 * gets its view model here; the other two views get none from this class.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorviLor.Views;

namespace LorviLor.ViewModels
{
    /// <summary>
    /// Navegação do menu lateral: cada comando troca a tela exibida.
    /// </summary>
    public partial class HomeViewModel : ObservableObject
    {
        [ObservableProperty]
        private UserControl _currentView = new LogoView();

        [RelayCommand]
        private void ShowCredenciais() => CurrentView = new CredenciaisView();

        [RelayCommand]
        private void ShowAtualizarProdutos() => CurrentView = new AtualizarProdutosView { DataContext = new AtualizarProdutosViewModel() };

        [RelayCommand]
        private void ShowEnviarProdutos() => CurrentView = new EnviarProdutosView();
    }
}
