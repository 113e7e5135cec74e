/*
 * Opens the password AlertBox with a new AlertBoxViewModel in the root dialog host through a fresh
 * IShowContent, and returns the bool it closes with. ServiceProvider must be initialised first.
 */
using CYSARIA.IA.TCG.Interfaces;
using CYSARIA.IA.TCG.View;
using CYSARIA.IA.TCG.ViewModel;
using System;
using System.Threading.Tasks;

namespace CYSARIA.IA.TCG.LogicCore
{
    public class AlertInfo
    {
        public static async Task<bool> EnterPassword()
        {
            return await Show();
        }

        private static async Task<bool> Show()
        {
            IShowContent source = ServiceProvider.Instance.Get<IShowContent>();
            source.BindDataContext(new AlertBox(), new AlertBoxViewModel());
            return await source.Show();
        }
    }
}
