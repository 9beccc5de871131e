/*
 * Saves credentials with a formatted CNPJ through the view model, then reloads them in a new
 * instance and expects the CNPJ back as digits only.
 */
using LorviLor.ViewModels;
using Xunit;

namespace LorviLor.Tests
{
    /// <summary>
    /// This collection is shared with the other test classes, so xUnit never runs them in parallel
    /// while they write credenciais.json.
    /// </summary>
    [Collection("credenciais")]
    public class CredenciaisTests
    {
        [Fact]
        public void Credenciais_salvas_voltam_na_tela_com_o_cnpj_so_em_digitos()
        {
            var tela = new CredenciaisViewModel
            {
                Token = "token-vr",
                Cnpj = "12.345.678/0001-95",
                UrlApi = "127.0.0.1:5080",
                Usuario = "usuario",
                Senha = "senha"
            };
            tela.SalvarCommand.Execute(null);

            var reaberta = new CredenciaisViewModel();
            Assert.Equal(("token-vr", "12345678000195", "127.0.0.1:5080", "usuario", "senha"),
                (reaberta.Token, reaberta.Cnpj, reaberta.UrlApi, reaberta.Usuario, reaberta.Senha));
        }
    }
}
