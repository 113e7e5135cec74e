/*
 * Program start: builds the Autofac container, resolves the main window's dialog wrapper by its
 * name, binds its view model and events, and shows the window; the program ends when it closes.
 */
using CYSARIA.IA.TCG.Interfaces;
using CYSARIA.IA.TCG.LogicCore;
using System.Windows;

namespace CYSARIA.IA.TCG
{
    public partial class App : Application
    {
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            BootStrapper.Initialize(new AutofacLocator());
            IModelDialog dialog = ServiceProvider.Instance.Get<IModelDialog>("MainViewDlg");
            dialog.BindDefaultViewModel();
            dialog.RegisterDefaultEvent();
            await dialog.ShowDialog();
            this.Shutdown();
        }
    }
}
