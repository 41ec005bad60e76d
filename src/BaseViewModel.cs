using System.ComponentModel;
using System.Threading;

namespace Box.V2.Samples.WPF.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        // The context of the thread that made the view model: the window's UI thread.
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the name on the view model's own thread, or at once where
        /// that thread had no synchronization context.
        /// </summary>
        protected void PropertyChangedAsync(string propertyName)
        {
            SendOrPostCallback raise = _ => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (_context == null)
                raise(null);
            else
                _context.Post(raise, null);
        }
    }
}
