using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using AlteRel;
using PumpSimulator.Models;

namespace PumpSimulator.Views;

/// <summary>
/// Override preset dialog: a new amount limit for the dispenser's running sale.
/// </summary>
public partial class EnterAmount : Window
{
    private readonly Dispenser dispenser;

    public EnterAmount(Dispenser dispenser)
    {
        InitializeComponent();
        this.dispenser = dispenser;
    }

    private void btnCancel_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Empty, non-numeric or zero text leaves the limit as it was and the dialog open.
    /// </summary>
    private void btnOK_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            decimal amount = Utils.ParseDecimal(txtAmount.Text ?? "");
            if (amount <= 0)
                return;

            lock (dispenser)
            {
                dispenser.authorizedamount = amount;
            }
            Close();
        }
        catch (Exception ex)
        {
            Utils.LogMsg("EnterAmount btnOK", Program.logfile, ex);
        }
    }
}
