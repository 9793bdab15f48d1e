/*
 * Handles a click by opening a modal EnterAmount dialog for this window's dispenser, with this
 * window as its owner.
 */
using System;
using System.Net.Sockets;
using System.Reflection.PortableExecutable;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

using PumpSimulator.Models;
using PumpSimulator.Views;
using ReactiveUI;
using static System.Net.Mime.MediaTypeNames;
using static PumpSimulator.Models.Dispenser;
namespace PumpSimulator;

public partial class DispenserWindow : Window
{
    private void OverrideAmount_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Open the EnterAmount window
            if (this.dispenser == null) return;
            var enterAmountWindow = new EnterAmount(this.dispenser);
            
         // ShowDialog returns a Task that isn't awaited, so the handler returns once the dialog
         // opens and never reads its result.
         enterAmountWindow.ShowDialog(this);
        }
        catch (Exception ex)
        {
        }
    }
}
