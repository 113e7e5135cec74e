/*
 * STAND-IN for MaterialDesignThemes.Wpf's DialogHost, whose package is not served here; written
 * from the program's calls alone. A DialogHost is a content control with an Identifier: Show puts
 * the given content in a dialog over the loaded host with that identifier and completes with the
 * parameter that CloseDialogCommand is executed with from inside the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public class DialogOpenedEventArgs : EventArgs
    {
    }

    public class DialogClosingEventArgs : EventArgs
    {
    }

    public class DialogHost : ContentControl
    {
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand();

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof(bool), typeof(DialogHost));

        public static readonly DependencyProperty DialogContentProperty =
            DependencyProperty.Register("DialogContent", typeof(object), typeof(DialogHost));

        private static readonly List<DialogHost> LoadedHosts = new List<DialogHost>();
        private TaskCompletionSource<object> result;

        static DialogHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
        }

        public DialogHost()
        {
            this.CommandBindings.Add(new CommandBinding(CloseDialogCommand, (sender, e) => this.Close(e.Parameter)));
            this.Loaded += (sender, e) => LoadedHosts.Add(this);
            this.Unloaded += (sender, e) => LoadedHosts.Remove(this);
        }

        public object Identifier { get; set; }

        public bool IsOpen
        {
            get { return (bool)this.GetValue(IsOpenProperty); }
            set { this.SetValue(IsOpenProperty, value); }
        }

        public object DialogContent
        {
            get { return this.GetValue(DialogContentProperty); }
            set { this.SetValue(DialogContentProperty, value); }
        }

        public static Task<object> Show(object content, object dialogIdentifier)
        {
            DialogHost host = LoadedHosts.First(h => Equals(h.Identifier, dialogIdentifier));
            host.result = new TaskCompletionSource<object>();
            host.DialogContent = content;
            host.IsOpen = true;
            return host.result.Task;
        }

        private void Close(object parameter)
        {
            if (this.IsOpen)
            {
                this.IsOpen = false;
                this.DialogContent = null;
                this.result.SetResult(parameter);
            }
        }
    }
}
