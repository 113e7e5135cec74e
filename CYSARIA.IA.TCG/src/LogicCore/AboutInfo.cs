/*
 * Opens the About view with a new AboutViewModel in the root dialog host through a fresh
 * IShowContent, and returns the dialog's bool result once it closes. ServiceProvider must be
 * initialised first.
 */
using CYSARIA.IA.TCG.Interfaces;
using CYSARIA.IA.TCG.View;
using CYSARIA.IA.TCG.ViewModel;
using System;
using System.Threading.Tasks;

namespace CYSARIA.IA.TCG.LogicCore
{
    public class AboutInfo
    {
        public static async Task<bool> ReleaseNote()
        {
            return await Show();
        }

        private static async Task<bool> Show()
        {
            IShowContent source = ServiceProvider.Instance.Get<IShowContent>();
            source.BindDataContext(new AboutView(), new AboutViewModel());
            return await source.Show();
        }
    }
}
