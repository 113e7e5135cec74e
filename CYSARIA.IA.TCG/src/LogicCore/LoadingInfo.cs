/*
 * Opens the ProcessView with a new ProcessViewModel in the root dialog host, whose timer closes it
 * with false, and returns that result. ServiceProvider must be initialised first.
 */
using CYSARIA.IA.TCG.Interfaces;
using CYSARIA.IA.TCG.View;
using CYSARIA.IA.TCG.ViewModel;
using System;
using System.Threading.Tasks;

namespace CYSARIA.IA.TCG.LogicCore
{
    public class LoadingInfo
    {
        public static async Task<bool> ProcessBar()
        {
            return await Show();
        }

        private static async Task<bool> Show()
        {
            IShowContent source = ServiceProvider.Instance.Get<IShowContent>();
            source.BindDataContext(new ProcessView(), new ProcessViewModel());
            return await source.Show();
        }
    }
}
