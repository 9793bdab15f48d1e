using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PumpSimulator.Services;
using PumpSimulator.ViewModels;

namespace PumpSimulator;

/// <summary>
/// Individual dispenser window.
/// </summary>
public partial class DispenserWindow : Window
{
    public DispenserWindow()
    {
        // Loads the markup-defined layout; named controls stay unset until this runs.
        InitializeComponent();
    }
}
