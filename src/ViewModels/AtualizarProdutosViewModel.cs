/*
 * Runs the product-update flow behind a filterable grid. After login in ExecutarAsync, it goes
 * once per listed batch: it fetches the items, gets from EnviarParaClassificacaoAsync the codes to
 * mark as ignored, confirms the batch and maps each item to a row. ProdutosFiltrados is rebuilt
 * from the private list on every read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorviLor.Models;

namespace LorviLor.ViewModels
{
    /// <summary>
    /// Busca os lotes classificados na API SOLNETOR, vincula as classificações na API VR,
    /// confirma os lotes e lista os produtos com seu status.
    /// </summary>
    public partial class AtualizarProdutosViewModel : OperacaoViewModelBase
    {
        private const string Todos = "Todos";

        private readonly List<ProdutoGridItem> _produtos = new List<ProdutoGridItem>();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ProdutosFiltrados))]
        private string _filtroDescricao = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ProdutosFiltrados))]
        private string _statusSelecionado = Todos;

        public string[] StatusOptions { get; } = { Todos, "Atualizado", "Ignorado" };

        /// <summary>
        /// A null FiltroDescricao counts as empty, and an empty substring matches every
        /// description, so in that case only the status filter applies.
        /// </summary>
        public List<ProdutoGridItem> ProdutosFiltrados => _produtos
            .Where(p => p.Descricao.Contains(FiltroDescricao ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            .Where(p => StatusSelecionado == Todos || p.Status == StatusSelecionado)
            .ToList();

        [RelayCommand]
        private Task AtualizarAsync() => ExecutarAsync(async servico =>
        {
            var lotes = await servico.ConsultarLotesAsync();
            if (lotes.Count == 0)
                return "Nenhum lote disponível.";

            // The list is cleared only once a batch is known to exist, so a run that finds none
            // keeps the previous rows.
            _produtos.Clear();
            foreach (var _ in lotes)
            {
                var itens = await servico.BuscarItensLoteAsync();
                var ignorados = await servico.EnviarParaClassificacaoAsync(itens.data!);
                // This confirms with the batch number and position returned by the fetch, and only
                // after classification succeeded. An exception before this point leaves the batch
                // unconfirmed.
                await servico.ConfirmarRecebimentoLoteAsync(itens.lote, itens.posicao);

                _produtos.AddRange(itens.data!.Select(item =>
                {
                    int codigo = item.GetProperty("codProd").GetInt32();
                    // The invariant culture reads "60.00" as 60 whatever the machine's culture. A
                    // missing or unparsable value leaves reducao at 0.
                    decimal.TryParse(Ler(item, "IBSCBS", "CBS", "pRedAliq_CBS"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal reducao);
                    return new ProdutoGridItem
                    {
                        CodigoProduto = codigo,
                        Descricao = Ler(item, "descricao"),
                        Ncm = Ler(item, "impFederais", "codNcm"),
                        CodigoClassificacaoTributaria = Ler(item, "IBSCBS", "cClassTrib"),
                        PercentualReducao = reducao,
                        Status = ignorados.Contains(codigo) ? "Ignorado" : "Atualizado"
                    };
                }));
            }
            // _produtos changes in place, so the grid has to be told to re-read ProdutosFiltrados.
            OnPropertyChanged(nameof(ProdutosFiltrados));

            int totalIgnorados = _produtos.Count(p => p.Status == "Ignorado");
            return $"{_produtos.Count} produtos recebidos em {lotes.Count} lote(s): {_produtos.Count - totalIgnorados} atualizados, {totalIgnorados} ignorados.";
        });

        public void Cleanup()
        {
            _produtos.Clear();
        }

        // Lê um texto aninhado do item; vazio quando algum campo do caminho não existe
        private static string Ler(JsonElement item, params string[] caminho)
        {
            // item serves as the cursor and moves one property per name. A final value that is not
            // a string, such as a number, also gives empty.
            foreach (var campo in caminho)
            {
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(campo, out item))
                    return string.Empty;
            }
            return item.ValueKind == JsonValueKind.String ? item.GetString()! : string.Empty;
        }
    }
}
