using System.ComponentModel;

namespace OptiOpenXML
{
    /// <summary>
    /// Base of the option classes and the view-model: raises PropertyChanged for the bindings.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged2
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null name tells the bindings that every property changed.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
