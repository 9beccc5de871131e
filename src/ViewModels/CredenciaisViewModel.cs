/*
 * Edits the saved credentials. The constructor loads credenciais.json into the five bound fields.
 * Salvar reduces the CNPJ to digits, updates the bound field and writes all five values back,
 * overwriting the file.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorviLor.Helpers;
using LorviLor.Models;

namespace LorviLor.ViewModels
{
    public partial class CredenciaisViewModel : ObservableObject
    {
        private readonly CredenciaisService _servico = new CredenciaisService();

        [ObservableProperty] private string _token;
        [ObservableProperty] private string _cnpj;
        [ObservableProperty] private string _urlApi;
        [ObservableProperty] private string _usuario;
        [ObservableProperty] private string _senha;

        public CredenciaisViewModel()
        {
            var credenciais = _servico.Carregar();
            // Assigning the backing fields directly means loading raises no PropertyChanged.
            _token = credenciais.TokenVR;
            _cnpj = credenciais.CnpjLoja;
            _urlApi = credenciais.UrlApiVR;
            _usuario = credenciais.Usuario;
            _senha = credenciais.Senha;
        }

        [RelayCommand]
        private void Salvar()
        {
            // O CNPJ é salvo só com dígitos: o serviço o lê com long.TryParse
            Cnpj = new string(Cnpj.Where(char.IsDigit).ToArray());

            // The other fields are saved exactly as typed. For example, "12.345.678/0001-95" is
            // saved as "12345678000195".
            _servico.Salvar(new Credenciais
            {
                TokenVR = Token,
                CnpjLoja = Cnpj,
                UrlApiVR = UrlApi,
                Usuario = Usuario,
                Senha = Senha
            });
        }
    }
}
