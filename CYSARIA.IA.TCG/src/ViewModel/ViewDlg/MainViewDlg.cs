/*
 * Wraps the main window as a dialog that the container builds by name through IModelDialog. It
 * sets a fresh MainViewModel, or a given one, as the window's DataContext and lets the window be
 * dragged with the left button. It turns the messenger tokens "MainExit", "MinWindow" and
 * "AboutWindow" into a confirmed close, a minimise and an info box. ShowDialog blocks until the
 * window closes, then returns a completed true task.
 */
using CYSARIA.IA.TCG.LogicCore;
using CYSARIA.IA.TCG.ViewModel.Base;
using GalaSoft.MvvmLight.Messaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CYSARIA.IA.TCG.Interfaces;
using MaterialDesignThemes.Wpf;

namespace CYSARIA.IA.TCG.ViewModel.ViewDlg
{
    /// <summary>
    /// AutofacLocator registers this class under the name MainViewDlg for the first interface
    /// reflection reports.
    /// </summary>
    [Autofac(true)]
    public class MainViewDlg : BaseViewDialog<MainWindow>, IModelDialog
    {
        private MainViewModel model;

        public override void BindDefaultViewModel()
        {
            model = new MainViewModel();
            GetDialogWindow().DataContext = model;
        }

        public override void BindViewModel<T>(T viewModel)
        {
            GetDialogWindow().DataContext = viewModel;
        }

        public override void Close()
        {
            GetDialogWindow().Close();
        }

        public override void RegisterDefaultEvent()
        {
            //拖曳位置
            GetDialogWindow().MouseDown += (sender, e) =>
           {
               if (e.LeftButton == MouseButtonState.Pressed)
               {
                   // DragMove needs the left button to be down, hence the check above.
                   GetDialogWindow().DragMove();
               }
           };
            //離開程式
            Messenger.Default.Register<string>(GetDialogWindow(), "MainExit", async (msg) =>
            {
                var confirm = await Msg.Question(msg, false);
                if (confirm) Close();
            });
            //縮小視窗
            Messenger.Default.Register<string>(GetDialogWindow(), "MinWindow", (msg) =>
            {
                GetDialogWindow().WindowState = WindowState.Minimized;
            });
            //開啟關於視窗
            Messenger.Default.Register<string>(GetDialogWindow(), "AboutWindow", async (msg) =>
            {
                await Msg.Info(msg, false);
            });
        }

        public override Task<bool> ShowDialog(DialogOpenedEventHandler openedEventHandler = null, DialogClosingEventHandler closingEventHandler = null)
        {
            // Window.ShowDialog runs a modal loop and returns only after the window closes, so the
            // task returned below is already complete.
            GetDialogWindow().ShowDialog();
            return Task.FromResult(true);
        }

        private Window GetDialogWindow()
        {
            return GetDialog() as Window;
        }
    }
}
