/*
 * Declares a progress-event contract and a property-changed interface that adds an explicit raise
 * method.
 */
using System.Runtime.CompilerServices;

namespace OptiOpenXML
{
    public interface IProgressCallback
    {
        event ProgressHandler OnProgress;
    }

    interface INotifyPropertyChanged2 : System.ComponentModel.INotifyPropertyChanged
    {
        void RaisePropertyChanged(string propertyName);
    }
}
