/*
 * Opens MainWindow on the headless platform and checks that the home view starts on the logo.
 * Invoking the three menu commands in order must swap in each screen with its view model. The
 * content area is the first ContentControl in the visual tree that is not a Button, since Button
 * is itself a ContentControl.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using LorviLor.ViewModels;
using LorviLor.Views;
using Xunit;

namespace LorviLor.Tests
{
    /// <summary>
    /// This class is in the shared collection because opening the credentials screen builds a
    /// CredenciaisViewModel, which reads credenciais.json.
    /// </summary>
    [Collection("credenciais")]
    public class TelaPrincipalTests
    {
        [AvaloniaFact]
        public void Janela_abre_no_logo_e_o_menu_troca_as_telas()
        {
            var janela = new MainWindow();
            janela.Show();
            var home = Assert.IsType<HomeView>(janela.Content);
            var conteudo = home.GetVisualDescendants().OfType<ContentControl>().First(c => c is not Button);
            Assert.IsType<LogoView>(conteudo.Content);

            var menu = home.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("menu-item")).ToList();
            Assert.Equal(3, menu.Count);

            menu[0].Command!.Execute(null);
            Assert.IsType<CredenciaisViewModel>(Assert.IsType<CredenciaisView>(conteudo.Content).DataContext);
            menu[1].Command!.Execute(null);
            Assert.IsType<AtualizarProdutosViewModel>(Assert.IsType<AtualizarProdutosView>(conteudo.Content).DataContext);
            menu[2].Command!.Execute(null);
            Assert.IsType<EnviarProdutosViewModel>(Assert.IsType<EnviarProdutosView>(conteudo.Content).DataContext);
        }
    }
}
