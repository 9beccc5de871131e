/*
 * A bindable grid row for one product, whose setters all pass through SetProperty: an equal value
 * is ignored, and a new value is stored and then announced through PropertyChanged under the
 * calling property's name. OnPropertyChanged uses _isNotifying to block re-entry, so a property
 * set from inside a PropertyChanged handler is stored silently.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorviLor.Models
{
    /// <summary>
    /// Representa uma linha da grade de produtos.
    /// Implementa INotifyPropertyChanged para UI reactive updates.
    /// </summary>
    public class ProdutoGridItem : INotifyPropertyChanged
    {
        private int _codigoProduto;
        private string _descricao;
        private string _ncm;
        private string _status;
        
        // Flag para evitar OnPropertyChanged em cascata
        private bool _isNotifying = false;

        public int CodigoProduto
        {
            get => _codigoProduto;
            set => SetProperty(ref _codigoProduto, value);
        }

        public string Descricao
        {
            get => _descricao;
            set => SetProperty(ref _descricao, value);
        }

        public string Ncm
        {
            get => _ncm;
            set => SetProperty(ref _ncm, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        private string _codigoClassificacaoTributaria;
        public string CodigoClassificacaoTributaria
        {
            get => _codigoClassificacaoTributaria;
            set => SetProperty(ref _codigoClassificacaoTributaria, value);
        }

        private decimal _percentualReducao;
        public decimal PercentualReducao
        {
            get => _percentualReducao;
            set => SetProperty(ref _percentualReducao, value);
        }

        private decimal _percentualDiferimento;
        public decimal PercentualDiferimento
        {
            get => _percentualDiferimento;
            set => SetProperty(ref _percentualDiferimento, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // EqualityComparer<T>.Default compares strings and decimals by value, so setting
            // PercentualReducao from 1.0m to 1.00m counts as equal, returns false and raises
            // nothing.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;

            field = value;
            // propertyName comes from CallerMemberName on the setter that called SetProperty, for
            // example "Ncm".
            OnPropertyChanged(propertyName);
            return true;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // A handler that sets another property on this same item changes that field, but the
            // change is never announced.
            if (_isNotifying) return;
            
            // The local copy keeps an unsubscribe between the null check and the call from leaving
            // a null delegate to invoke.
            var handler = PropertyChanged;
            if (handler == null) return;

            try
            {
                _isNotifying = true;
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
            finally
            {
                // Resetting in finally means a throwing handler does not silence every later
                // change.
                _isNotifying = false;
            }
        }
    }
}
