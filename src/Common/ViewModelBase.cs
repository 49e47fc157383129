using System.ComponentModel;

namespace PathRecorder.Common
{
    /// <summary>
    /// Base of the view models and bound models: raises PropertyChanged by property name.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
