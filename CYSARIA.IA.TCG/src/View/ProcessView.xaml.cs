/*
 * Progress dialog content that closes its enclosing Material Design dialog from timer callbacks.
 * Timer events arrive on pool threads, so every UI action goes through the application dispatcher.
 * The Unloaded handler disposes whichever timers exist.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace CYSARIA.IA.TCG.View
{
    /// <summary>
    /// ProcessView.xaml 的互動邏輯
    /// </summary>
    public partial class ProcessView : UserControl
    {
        /// <summary>
        /// Either timer may still be null when the control unloads, which is why the Unloaded
        /// handler checks each one.
        /// </summary>
        System.Timers.Timer tPeriod50, tPeriod1;

        public ProcessView()
        {
            InitializeComponent();
            Cancel.Focus();
            doProcess();
        }

        private void CancelProcess(Object source, ElapsedEventArgs e)
        {
            tPeriod50.Dispose();
            doProcess();
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Cancel.Focus();
                    MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(false, null);
                });
            }
        }

        public void doProcess()
        {
            // Fires every 1000 ms because AutoReset is true, so the close attempt repeats each
            // second until the timer is disposed on unload.
            tPeriod1 = new System.Timers.Timer(1000); // Set up the timer for 1 second
            tPeriod1.Elapsed += new ElapsedEventHandler(CancelProcessFor1);
            tPeriod1.AutoReset = true;
            tPeriod1.Start();


        }

        private void CancelProcessFor1(Object source, ElapsedEventArgs e)
        {
            if (Application.Current != null)
            {
                // Elapsed runs off the UI thread, so focus and the routed command must be invoked
                // on the dispatcher; the null check skips this when no Application object exists.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The routed command has a null target and starts from the focused element, so
                    // focusing Cancel first makes it bubble up to the enclosing DialogHost; false
                    // becomes the awaited dialog result.
                    Cancel.Focus();
                    MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(false, null);
                });
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Disposing stops further Elapsed callbacks once the view leaves the visual tree.
            if (tPeriod50 != null)
            {
                tPeriod50.Dispose();
            }

            if (tPeriod1 != null)
            {
                tPeriod1.Dispose();
            }
        }
    }
}
