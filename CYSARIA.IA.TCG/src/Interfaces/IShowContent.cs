/*
 * Contract for showing a user control as an awaitable dialog; bind the control and its view model
 * before calling Show.
 */
using System.Threading.Tasks;
using System.Windows.Controls;

namespace CYSARIA.IA.TCG.Interfaces
{
    public interface IShowContent
    {
        void BindDataContext<C, V>(C control, V viewModel) where C : UserControl where V : class, new();

        void BindDataContext<V>(V viewModel) where V : class, new();

        Task<bool> Show();
    }
}
