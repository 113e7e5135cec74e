/*
 * Shows a user control inside the Material Design DialogHost named "RootDialog" and returns the
 * dialog's result as a bool. The two-argument BindDataContext must run first; the one-argument
 * overload only replaces the data context of the control already stored.
 */
using CYSARIA.IA.TCG.Interfaces;
using MaterialDesignThemes.Wpf;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace CYSARIA.IA.TCG.ViewModel.ViewDlg
{
    public class MsgDlg : IShowContent
    {
        private UserControl view;

        public void BindDataContext<C, V>(C control, V viewModel) where C : UserControl where V : class, new()
        {
            view = control;
            view.DataContext = viewModel;
        }

        public void BindDataContext<V>(V viewModel) where V : class, new()
        {
            view.DataContext = viewModel;
        }

        public async Task<bool> Show()
        {
            if (view == null) return false;

            // The cast needs the dialog to close with a bool, as ProcessView's close command
            // passes false; a null or non-bool result makes it throw.
            return (bool)await DialogHost.Show(view, "RootDialog");

        }
    }
}
