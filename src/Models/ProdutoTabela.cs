namespace LorviLor.Models
{
    // Modelo de domínio: não depende de UI
    public class ProdutoTabela
    {
        /// <summary>
        /// No change notification here; edits after binding never reach the grid.
        /// </summary>
        public int CodigoProduto { get; set; }
        public string Ncm { get; set; }
        public string Descricao { get; set; }
        public string Status { get; set; }
    }
}
