using ReactiveUI;

namespace PumpSimulator.ViewModels
{
    /// <summary>
    /// Deriving from ReactiveObject lets subclasses raise property change notifications that
    /// Avalonia bindings observe.
    /// </summary>
    public class ViewModelBase : ReactiveObject; //Respsonable For Updaing Clients UI
}
