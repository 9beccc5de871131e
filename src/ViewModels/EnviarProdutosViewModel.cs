using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

namespace LorviLor.ViewModels
{
    /// <summary>
    /// Lê os produtos da loja na API VR e os envia para a API SOLNETOR.
    /// </summary>
    public partial class EnviarProdutosViewModel : OperacaoViewModelBase
    {
        [RelayCommand]
        private Task EnviarAsync() => ExecutarAsync(async servico =>
        {
            var produtos = await servico.BuscarProdutosVrLocalAsync();
            // With nothing read, nothing is sent.
            if (produtos.Count == 0)
                return "Nenhum produto encontrado na API VR.";

            // The count in the message is the number read, reported only if the send returns
            // without error.
            await servico.EnviarLoteProdutosParaHmgAsync(produtos);
            return $"{produtos.Count} produtos enviados para a API SOLNETOR.";
        });
    }
}
