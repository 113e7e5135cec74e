/*
 * Empty view model set as the About view's data context.
 */
namespace CYSARIA.IA.TCG.ViewModel
{
    public class AboutViewModel
    {
        public AboutViewModel()
        {
        }
    }
}
