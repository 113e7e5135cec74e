/*
 * Base view model for dialogs. Its Save and Cancel commands record the outcome in Result and then
 * broadcast an empty "DialogClose" message.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace CYSARIA.IA.TCG.ViewModel.Base
{
    public class DialogProcess : ViewModelBase
    {
        private RelayCommand saveCommand;
        private RelayCommand cancelCommand;

        public bool Result { get; set; }

        public RelayCommand SaveCommand
        {
            get
            {
                return saveCommand ?? (saveCommand = new RelayCommand(() =>
                {
                    Save();
                }));
            }
        }

        public RelayCommand CancelCommand
        {
            get
            {
                return cancelCommand ?? (cancelCommand = new RelayCommand(() =>
                {
                    Cancel();
                }));
            }
        }

        private void Save()
        {
            // Result is set before the message goes out, so a listener reacting to "DialogClose"
            // reads the final value.
            Result = true;
            Messenger.Default.Send("", "DialogClose");
        }

        private void Cancel()
        {
            Result = false;
            Messenger.Default.Send("", "DialogClose");
        }
    }
}
