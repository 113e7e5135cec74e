/*
 * Contract for a window-style dialog: bind a default or given view model, wire its standard
 * events, show it with optional open and closing handlers, close it, and expose the underlying
 * object.
 */
using MaterialDesignThemes.Wpf;
using System.Threading.Tasks;

namespace CYSARIA.IA.TCG.Interfaces
{
    public interface IModelDialog
    {
        void BindDefaultViewModel();

        void BindViewModel<T>(T viewModel);

        void RegisterDefaultEvent();

        Task<bool> ShowDialog(DialogOpenedEventHandler openedEventHandler = null, DialogClosingEventHandler closingEventHandler = null);

        void Close();

        object GetDialog();
    }
}
