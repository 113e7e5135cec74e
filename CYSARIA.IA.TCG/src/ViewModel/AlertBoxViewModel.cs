/*
 * View model for the password dialog. It holds the password and error text, both with change
 * notification, and a Save command that checks the password.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace CYSARIA.IA.TCG.ViewModel
{
    public class AlertBoxViewModel : ViewModelBase
    {
        private string _admin1Password;
        public string Admin1Password
        {
            get { return _admin1Password; }
            set
            {
                _admin1Password = value;
                RaisePropertyChanged("Admin1Password");
            }
        }

        private string _errorMsg;
        public string ErrorMsg
        {
            get { return _errorMsg; }
            set
            {
                _errorMsg = value;
                RaisePropertyChanged("ErrorMsg");
            }
        }

        private RelayCommand saveCommand;
        public RelayCommand SaveCommand
        {
            get
            {
                // Created on first access and cached, so bindings always get the same command
                // instance.
                return saveCommand ?? (saveCommand = new RelayCommand(() =>
                {
                    Save();
                }));
            }
        }

        private void Save()
        {
            // No trimming here, unlike the code-behind check, so a password of spaces passes.
            if (string.IsNullOrEmpty(Admin1Password))
            {
                ErrorMsg = "Please enter password.";
                return;
            }

            ErrorMsg = "";
        }
    }
}
