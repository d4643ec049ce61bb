using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace UpdaterApp.Helper
{
    /// <summary>
    /// Base of every view model: change notification and re-translation of its texts.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Reads the texts again in the current culture.
        /// </summary>
        public virtual void Translate()
        {
        }
    }
}
