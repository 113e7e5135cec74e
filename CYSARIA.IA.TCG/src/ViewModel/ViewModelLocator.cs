/*
 * Exposes the main view model to XAML bindings through CommonServiceLocator, backed by MVVM
 * Light's SimpleIoc.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;

namespace CYSARIA.IA.TCG.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// <para>
    /// See http://www.mvvmlight.net
    /// </para>
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {

            // Points the common locator at SimpleIoc.Default, so the Main getter resolves from the
            // same container the next line fills.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            SimpleIoc.Default.Register<MainViewModel>();
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public MainViewModel Main
        {
            get
            {
                // SimpleIoc hands back one cached instance per type, so all bindings to Main share
                // one MainViewModel, a different object from the one MainViewDlg creates.
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        /// <summary>
        /// Cleans up all the resources.
        /// </summary>
        public static void Cleanup()
        {
        }
    }
}
