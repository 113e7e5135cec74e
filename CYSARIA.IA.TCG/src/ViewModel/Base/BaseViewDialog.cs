/*
 * Base of the window-style dialogs: creates and keeps one window of TWindow, hands it out through
 * GetDialog, and declares the members a dialog overrides.
 */
using MaterialDesignThemes.Wpf;
using System.Threading.Tasks;
using System.Windows;

namespace CYSARIA.IA.TCG.ViewModel.Base
{
    public abstract class BaseViewDialog<TWindow> where TWindow : Window, new()
    {
        private readonly TWindow window = new TWindow();

        public object GetDialog()
        {
            return window;
        }

        public abstract void BindDefaultViewModel();

        public abstract void BindViewModel<T>(T viewModel);

        public abstract void RegisterDefaultEvent();

        public abstract Task<bool> ShowDialog(DialogOpenedEventHandler openedEventHandler = null, DialogClosingEventHandler closingEventHandler = null);

        public abstract void Close();
    }
}
