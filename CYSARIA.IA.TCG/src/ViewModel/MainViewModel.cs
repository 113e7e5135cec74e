/*
 * Main window view model with exit, minimise, about and help commands and the password received
 * from the dialog. Exit and minimise only post messages under the "MainExit" and "MinWindow"
 * tokens, and the window wrapper acts on them. About opens the About dialog, and Help launches the
 * bundled user manual. The constructor subscribes to "SetPassword", so each non-empty password the
 * dialog sends ends up in Admin1Password.
 */
using CYSARIA.IA.TCG.LogicCore;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Diagnostics;
using System.Windows.Xps.Packaging;

namespace CYSARIA.IA.TCG.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private bool _tcgOpal;
        private string admin1Password;

        public bool TcgOpal
        {
            get { return _tcgOpal; }
            set
            {
                _tcgOpal = value;
            }
        }
        public string Admin1Password
        {
            get { return admin1Password; }
            set
            {
                admin1Password = value;
                RaisePropertyChanged("Admin1Password");
            }
        }

        #region Command

        private RelayCommand exitCommand;
        public RelayCommand ExitCommand
        {
            get
            {
                // Each command is built on first access and cached in its field, as the other
                // commands here are.
                return exitCommand ?? (exitCommand = new RelayCommand(() =>
                {
                    Exit();
                }));
            }
        }

        private RelayCommand miniCommand;
        public RelayCommand MiniCommand
        {
            get
            {
                return miniCommand ?? (miniCommand = new RelayCommand(() =>
                {
                    Min();
                }));
            }
        }

        private RelayCommand aboutCommand;
        public RelayCommand AboutCommand
        {
            get
            {
                return aboutCommand ?? (aboutCommand = new RelayCommand(() =>
                {
                    About();
                }));
            }
        }

        private RelayCommand helpCommand;
        public RelayCommand HelpCommand
        {
            get
            {
                return helpCommand ?? (helpCommand = new RelayCommand(() =>
                {
                    Help();
                }));
            }
        }

        #endregion Command

        private XpsDocument xpsDocument;

        public MainViewModel()
        {
            // Registered with this instance as recipient; empty or null messages are ignored, so
            // the stored password is never cleared this way.
            Messenger.Default.Register<string>(this, "SetPassword", async (msg) =>
            {
                if (!string.IsNullOrEmpty(msg))
                {
                    Admin1Password = msg;
                }
            });
        }

        private static void Exit()
        {
            // The text becomes the confirmation question; the window closes only if the awaited
            // answer is true.
            Messenger.Default.Send("Are you sure you want to exit system?", "MainExit");
        }

        private static void Min()
        {
            // The payload is empty; only the token matters to the listener.
            Messenger.Default.Send("", "MinWindow");
        }

        private async void About()
        {
            // As an async void method, the command returns at this await while the About dialog
            // stays open.
            await AboutInfo.ReleaseNote();
        }

        private async void Help()
        {
            try
            {
                // Builds an absolute path under the application folder; LocalPath turns the URI
                // back into a file path, so the shell opens the PDF with its default viewer.
                Uri path = new Uri(AppDomain.CurrentDomain.BaseDirectory + @"/ReadMe/UserManual.pdf");
                Process p = new Process();
                p.StartInfo.FileName = path.LocalPath;
                p.Start();
                // Waits for the launched process to exit on a pool thread, so the window stays
                // responsive while the manual is open.
                await System.Threading.Tasks.Task.Run(() => p.WaitForExit());
            }
            catch (Exception e)
            {
                // Any failure, for example a missing manual, is written to the console and
                // otherwise ignored.
                Console.WriteLine("Error Message : " + e.Message);
            }
        }
    }
}
