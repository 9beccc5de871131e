/*
 * Holds the access data kept in credenciais.json. All five strings start empty, so fields missing
 * from the file stay empty rather than null.
 */
namespace LorviLor.Models
{
    // Dados de acesso salvos em credenciais.json
    public class Credenciais
    {
        public string TokenVR { get; set; } = string.Empty;
        public string CnpjLoja { get; set; } = string.Empty;
        public string UrlApiVR { get; set; } = string.Empty;
        public string Usuario { get; set; } = string.Empty;
        public string Senha { get; set; } = string.Empty;
    }
}
