/*
 * Code-behind for the About dialog content; it only loads the XAML layout with its Close button.
 */
using System.Windows;
using System.Windows.Controls;

namespace CYSARIA.IA.TCG.View
{
    /// <summary>
    /// AboutView.xaml 的互動邏輯
    /// </summary>
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
