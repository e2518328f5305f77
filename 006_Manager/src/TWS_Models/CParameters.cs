using System.ComponentModel;
using TWS_Constants;

namespace TWS_Models
{
    /// <summary>The connected user's parameters, each typed (CParameterManager.SetParameters fills them from the server's mini
    /// parameters by name), and the phone queues' forward numbers and options. A changed value raises PropertyChanged with the
    /// parameter's name (a queue item: the item's name).</summary>
    public class CParameters : INotifyPropertyChanged
    {
        public static CParameters Instance { get; } = new CParameters();

        private CMiniParameterExt<int> m_divertMethod;
        private CMiniParameterExt<bool> m_modifyRules;
        private CMiniParameterExt<EForwardType> m_forwardType;

        private CParameters()
        {
            QueueForwardNumbers.ItemPropertyChanged += item => Raise(item.MiniParameter.Name);
            QueueOptions.ItemPropertyChanged += item => Raise(item.MiniParameter.Name);
        }

        /// <summary>How the user's virtual phone diverts a call (0: 302 redirect, 1: REFER).</summary>
        public CMiniParameterExt<int> DivertMethod { get => m_divertMethod; set => m_divertMethod = Listen(value, nameof(DivertMethod)); }
        public CMiniParameterExt<bool> ModifyRules { get => m_modifyRules; set => m_modifyRules = Listen(value, nameof(ModifyRules)); }
        public CMiniParameterExt<EForwardType> ForwardType { get => m_forwardType; set => m_forwardType = Listen(value, nameof(ForwardType)); }

        public ItemsChangeObservableCollection<CMiniParameterExt<string>> QueueForwardNumbers { get; } = new ItemsChangeObservableCollection<CMiniParameterExt<string>>();
        public ItemsChangeObservableCollection<CMiniParameterExt<string>> QueueOptions { get; } = new ItemsChangeObservableCollection<CMiniParameterExt<string>>();

        public event PropertyChangedEventHandler PropertyChanged;

        private CMiniParameterExt<T> Listen<T>(CMiniParameterExt<T> parameter, string name)
        {
            if (parameter != null)
                parameter.PropertyChanged += (sender, e) => Raise(name);
            return parameter;
        }

        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
