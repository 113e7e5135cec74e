using GalaSoft.MvvmLight;

namespace CYSARIA.IA.TCG.ViewModel
{
    public class ProcessViewModel
    {
        public ProcessViewModel()
        {
        }
    }
}
