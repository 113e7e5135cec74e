/*
 * Code-behind for the message dialog content; it only loads the XAML layout with its Cancel
 * button.
 */
using System.Windows.Controls;

namespace CYSARIA.IA.TCG.View
{
    /// <summary>
    /// MsgBox.xaml 的互動邏輯
    /// </summary>
    public partial class MsgBox : UserControl
    {
        public MsgBox()
        {
            InitializeComponent();
        }
    }
}
