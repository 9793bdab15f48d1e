/*
 * Main window view model, adding nothing beyond ViewModelBase's ReactiveObject change
 * notification.
 */
namespace PumpSimulator.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        public MainWindowViewModel()
        {
        }
    }
}
