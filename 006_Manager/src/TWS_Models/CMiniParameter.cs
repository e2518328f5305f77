using System;
using System.ComponentModel;
using System.Globalization;

namespace TWS_Models
{
    /// <summary>A user's parameter as the server and the web service exchange it: its name and its value as text.</summary>
    public class CMiniParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>A user's parameter with its value typed: setting Value writes it into the mini parameter and raises PropertyChanged.</summary>
    public class CMiniParameterExt<T> : INotifyPropertyChanged
    {
        private T m_value;

        public CMiniParameterExt(CMiniParameter miniParameter, T value)
        {
            MiniParameter = miniParameter;
            m_value = value;
        }

        public CMiniParameter MiniParameter { get; }

        public T Value
        {
            get => m_value;
            set
            {
                m_value = value;
                MiniParameter.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>An observable collection that also tells when a property of one of its items changes.</summary>
    public class ItemsChangeObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T> where T : INotifyPropertyChanged
    {
        public event Action<T> ItemPropertyChanged;

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            item.PropertyChanged += (sender, e) => ItemPropertyChanged?.Invoke((T)sender);
        }
    }
}
