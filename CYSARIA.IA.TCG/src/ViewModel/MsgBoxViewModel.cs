/*
 * Bindable state for the message dialog: an icon name, a colour string, the message text and a
 * button's visibility. Each setter raises PropertyChanged with its property's name so the bound
 * view refreshes.
 */
using GalaSoft.MvvmLight;
using System.Windows;

namespace CYSARIA.IA.TCG.ViewModel
{
    public class MsgBoxViewModel : ViewModelBase
    {
        private string icon;
        private string color;
        private string msg;
        private Visibility visibility;

        public string Icon
        {
            get { return icon; }
            set
            {
                icon = value;
                RaisePropertyChanged("Icon");
            }
        }

        public string Color
        {
            get { return color; }
            set
            {
                color = value;
                RaisePropertyChanged("Color");
            }
        }

        public string Msg
        {
            get { return msg; }
            set
            {
                msg = value;
                RaisePropertyChanged("Msg");
            }
        }

        /// <summary>
        /// The raised name must stay "BtnHide" to match the property, not its backing field
        /// visibility, or bindings to it won't update.
        /// </summary>
        public Visibility BtnHide
        {
            get { return visibility; }
            set
            {
                visibility = value;
                RaisePropertyChanged("BtnHide");
            }
        }
    }
}
