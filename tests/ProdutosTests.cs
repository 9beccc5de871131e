/*
 * Drives the send and update view models end to end against the local HTTP server that
 * ApiStandIn.Criar builds. xUnit creates a new instance for each test and calls InitializeAsync
 * first. That starts a fresh server with no batches, points the shared configuration at it and
 * saves matching credentials. DisposeAsync stops the server afterwards.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using LorviLor.ViewModels;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace LorviLor.Tests
{
    // Enviar e Atualizar Produtos contra o stand-in das duas APIs, numa porta livre desta máquina
    [Collection("credenciais")]
    public class ProdutosTests : IAsyncLifetime
    {
        private WebApplication _standIn = null!;

        public async Task InitializeAsync()
        {
            // Port 0 lets the operating system choose a free port. Urls reports the bound address
            // once StartAsync has run.
            _standIn = ApiStandIn.Criar(new[] { "--urls", "http://127.0.0.1:0" });
            await _standIn.StartAsync();
            // Setting a key on App.Configuration overrides appsettings.json for the rest of the
            // process. The services built in ExecutarAsync and NovoServico receive this
            // configuration.
            App.Configuration["ConsultaTributaria:BaseUrl"] = $"{_standIn.Urls.First()}/api_2/";
            SalvarCredenciais(_standIn.Configuration["Senha"]!, _standIn.Configuration["Cnpj"]!);
        }

        public async Task DisposeAsync() => await _standIn.DisposeAsync();

        /// <summary>
        /// Saving goes through the view model's command, so the CNPJ is stored as digits only, just
        /// as from the screen.
        /// </summary>
        private void SalvarCredenciais(string senha, string cnpj)
        {
            new CredenciaisViewModel
            {
                Token = _standIn.Configuration["TokenVR"]!,
                Cnpj = cnpj,
                UrlApi = new Uri(_standIn.Urls.First()).Authority,
                Usuario = _standIn.Configuration["Usuario"]!,
                Senha = senha
            }.SalvarCommand.Execute(null);
        }

        private static ConsultaTributariaService NovoServico() => new ConsultaTributariaService(new HttpClient(), App.Configuration);

        [Fact]
        public async Task Enviar_poe_os_produtos_da_loja_num_lote()
        {
            var enviar = new EnviarProdutosViewModel();
            await enviar.EnviarCommand.ExecuteAsync(null);

            Assert.Equal("6 produtos enviados para a API SOLNETOR.", enviar.StatusMessage);
            var servico = NovoServico();
            await servico.LoginAsync();
            // Assert.Single requires exactly one pending batch, the one the send just created,
            // holding all 6 products.
            Assert.Equal(6, Assert.Single(await servico.ConsultarLotesAsync()).tamanho);

            // A classificação do Imposto Seletivo vem da API VR pela chave classTribIS
            Assert.Equal("000001", (await servico.BuscarProdutosVrLocalAsync()).Single(p => p.codigo == 105).classTribIS);
        }

        [Fact]
        public async Task Atualizar_vincula_as_classificacoes_confirma_o_lote_e_filtra_a_lista()
        {
            await new EnviarProdutosViewModel().EnviarCommand.ExecuteAsync(null);
            var atualizar = new AtualizarProdutosViewModel();
            await atualizar.AtualizarCommand.ExecuteAsync(null);

            // The single batch from the send gives 6 rows, and EnviarParaClassificacaoAsync
            // returned 2 of them as ignored.
            Assert.Equal("6 produtos recebidos em 1 lote(s): 4 atualizados, 2 ignorados.", atualizar.StatusMessage);
            var arroz = atualizar.ProdutosFiltrados.Single(p => p.CodigoProduto == 101);
            Assert.Equal(("ARROZ TIPO 1 5KG", "10063021", "200003", 100m, "Atualizado"),
                (arroz.Descricao, arroz.Ncm, arroz.CodigoClassificacaoTributaria, arroz.PercentualReducao, arroz.Status));

            // Filtros: descrição sem diferenciar maiúsculas; status (medicamento sem classificação local e sacola sem NCM)
            atualizar.FiltroDescricao = "arroz";
            Assert.Equal(new[] { 101 }, atualizar.ProdutosFiltrados.Select(p => p.CodigoProduto));
            atualizar.FiltroDescricao = "";
            atualizar.StatusSelecionado = "Ignorado";
            Assert.Equal(new[] { 104, 106 }, atualizar.ProdutosFiltrados.Select(p => p.CodigoProduto));

            // A API VR guarda os vínculos, só dos produtos atualizados
            var produtosVr = await NovoServico().BuscarProdutosVrLocalAsync();
            var arrozVr = produtosVr.Single(p => p.codigo == 101);
            Assert.Equal(("200003", "100.00"), (arrozVr.ibsClassTrib, arrozVr.pRedAliqCBS));
            Assert.Equal("", produtosVr.Single(p => p.codigo == 104).ibsClassTrib);

            // O lote foi confirmado: não volta numa nova atualização
            await atualizar.AtualizarCommand.ExecuteAsync(null);
            // Confirmation set the position to the batch size, so nothing is pending and the
            // command returns before clearing the rows.
            Assert.Equal("Nenhum lote disponível.", atualizar.StatusMessage);
        }

        [Fact]
        public async Task Falhas_e_listas_vazias_aparecem_na_mensagem()
        {
            // A wrong password makes login fail, so LoginAsync's exception message becomes the
            // status and the finally block resets IsLoading. The next test's InitializeAsync saves
            // correct credentials again.
            SalvarCredenciais("senha-errada", _standIn.Configuration["Cnpj"]!);
            var atualizar = new AtualizarProdutosViewModel();
            await atualizar.AtualizarCommand.ExecuteAsync(null);
            Assert.Equal("Falha ao autenticar na API.", atualizar.StatusMessage);
            Assert.False(atualizar.IsLoading);

            // The server returns an empty product page for any CNPJ other than its own, so the
            // send stops before posting anything.
            SalvarCredenciais(_standIn.Configuration["Senha"]!, "99.999.999/0001-99");
            var enviar = new EnviarProdutosViewModel();
            await enviar.EnviarCommand.ExecuteAsync(null);
            Assert.Equal("Nenhum produto encontrado na API VR.", enviar.StatusMessage);
        }
    }
}
