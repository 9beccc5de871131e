using System;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorviLor.ViewModels
{
    /// <summary>
    /// Base das telas que chamam as APIs: indicador de carregamento e mensagem de status.
    /// </summary>
    public abstract partial class OperacaoViewModelBase : ObservableObject
    {
        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
        private string? _statusMessage;

        public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

        // Cria o serviço, autentica na API e executa a operação; sua mensagem (ou a do erro) vai para StatusMessage
        protected async Task ExecutarAsync(Func<ConsultaTributariaService, Task<string>> operacao)
        {
            IsLoading = true;
            try
            {
                // A new client and service for each run, with a login before every operation.
                var servico = new ConsultaTributariaService(new HttpClient(), App.Configuration);
                await servico.LoginAsync();
                // The old message stays visible while loading; only this line or the error
                // replaces it.
                StatusMessage = await operacao(servico);
            }
            catch (Exception ex)
            {
                // Any failure, login included, ends here, so errors never leave the command.
                StatusMessage = ex.Message;
            }
            finally
            {
                // Runs in finally, so the loading indicator also clears after a failure.
                IsLoading = false;
            }
        }
    }
}
