/*
 * Password-entry dialog content that checks input in code-behind and forwards each non-blank
 * password to listeners through the MVVM Light messenger under the "SetPassword" token. Typing
 * switches between the Save and Set buttons. Holding the Show button swaps the masked box for a
 * plain-text copy until the mouse button is released.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYSARIA.IA.TCG.View
{
    /// <summary>
    /// alertbox.xaml 的互動邏輯
    /// </summary>
    public partial class AlertBox : UserControl
    {
        public AlertBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only reports an error for a blank entry; when a password is present it just clears the
        /// message.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtAdmin1Password.Password.Trim()))
            {
                txtErrorMsg.Text = "Please enter password.";
                return;
            }

            txtErrorMsg.Text = "";
        }

        private void txtAdmin1Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            txtErrorMsg.Text = "";

            // A password made only of spaces counts as empty, so Save stays visible and nothing is
            // sent.
            if (!string.IsNullOrEmpty(txtAdmin1Password.Password.Trim()) &&
                txtAdmin1Password.Password.Length > 0)
            {
                btnSave.Visibility = Visibility.Hidden;
                btnSet.Visibility = Visibility.Visible;
                // Sent on every change, so listeners see each partial value as it is typed; the
                // text is trimmed, so leading and trailing spaces never reach them.
                Messenger.Default.Send(txtAdmin1Password.Password.Trim(), "SetPassword");
            }
            else
            {
                btnSave.Visibility = Visibility.Visible;
                btnSet.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Preview events fire before the button handles the press, so the plain text shows exactly
        /// while the left button is held down and hides again on release.
        /// </summary>
        private void btnShow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            txtAdmin1PasswordPeek.Text = txtAdmin1Password.Password;
            txtAdmin1PasswordPeek.Visibility = Visibility.Visible;
            txtAdmin1Password.Visibility = Visibility.Hidden;
        }

        private void btnShow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            txtAdmin1PasswordPeek.Text = txtAdmin1Password.Password;
            txtAdmin1PasswordPeek.Visibility = Visibility.Hidden;
            txtAdmin1Password.Visibility = Visibility.Visible;
        }
    }
}
