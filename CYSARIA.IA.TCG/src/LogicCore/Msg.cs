/*
 * Opens the message box with a new MsgBoxViewModel in the root dialog host through a fresh
 * IShowContent, and returns the bool it closes with: true for OK, false for Cancel. Only Question
 * shows Cancel, unless the caller asks for it. ServiceProvider must be initialised first.
 */
using CYSARIA.IA.TCG.Interfaces;
using CYSARIA.IA.TCG.View;
using CYSARIA.IA.TCG.ViewModel;
using System.Threading.Tasks;
using System.Windows;

namespace CYSARIA.IA.TCG.LogicCore
{
    public class Msg
    {
        public static async Task<bool> Info(string msg, bool showCancel)
        {
            return await Show("Information", "#00AEEF", msg, showCancel);
        }

        public static async Task<bool> Question(string msg, bool showCancel)
        {
            return await Show("Question", "#F0AD4E", msg, true);
        }

        public static async Task<bool> Error(string msg, bool showCancel)
        {
            return await Show("Error", "#D9534F", msg, showCancel);
        }

        private static async Task<bool> Show(string icon, string color, string msg, bool showCancel)
        {
            IShowContent source = ServiceProvider.Instance.Get<IShowContent>();
            source.BindDataContext(new MsgBox(), new MsgBoxViewModel
            {
                Icon = icon,
                Color = color,
                Msg = msg,
                BtnHide = showCancel ? Visibility.Visible : Visibility.Collapsed
            });
            return await source.Show();
        }
    }
}
