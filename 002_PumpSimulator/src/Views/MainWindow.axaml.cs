/*
 * Main window of the pump simulator. Once loaded, it shows a settings dialog modally, then creates
 * the dispenser-command port, the data port when a communication port is set, and sixteen
 * dispensers. Dispenser buttons open one window per dispenser and bring an existing one to the
 * front instead of opening a second. DataPort and DispenserCommandsPort are given this window, and
 * the four send methods write traffic text onto the UI thread through the context captured in the
 * constructor. Closing the window runs a one-time shutdown that closes dispenser windows, disposes
 * the ports and stops each dispenser.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlteRel;
using System;
using PumpSimulator.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Net.Sockets;
using System.Timers;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia;
using System.IO.Ports;

namespace PumpSimulator.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null until load, and stays null after it if Program.communicationPort is null.
    /// </summary>
    private DataPort? dataport { get; set; } = null;
    private ConfigPort configport { get; set; } = new();
    private ControlPort p1002 { get; set; } = new();
    private DiagPort p1004 { get; set; } = new();
    private DispenserCommandsPort? dispcommands { get; set; } = null;

    private string logfile { get; set; } = "pumpsim.log";

    public List<Dispenser> dispensers { get; set; } = new List<Dispenser>();
    private bool isClosing = false;
    /// <summary>
    /// When null, the four send methods do nothing.
    /// </summary>
    private System.Threading.SynchronizationContext? uiThread = null;
    /// <summary>
    /// Keyed by dispenser id from 1 to 16, holding at most one open window per dispenser.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, DispenserWindow> openDispenserWindows = new();

    public MainWindow()
    {
        InitializeComponent();

        this.Loaded += MainWindow_Loaded;
        this.Closed += MainWindow_Closed;

        this.Title += " GIT:" + GitInfo.CommitHash;
        this.Title += (" Version: " + General.version);

        // Captured here so the send methods can later run their updates on this thread from other
        // threads.
        uiThread = System.Threading.SynchronizationContext.Current;
    }

    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // The Program values read below are only taken after the settings dialog closes.
        await new SettingsWindow().ShowDialog(this);

        if (Program.communicationPort != null)
        {
            dataport = new DataPort(Program.communicationPort, this);
        }

        dispcommands = new DispenserCommandsPort(this);

        // Dispenser id i is stored at list index i - 1, and its loadeddispensers entry is at the
        // same index.
        for (int i = 1; i <= 16; i++)
        {
            Dispenser d = new Dispenser(i, Program.volumeDecimalPlaces, Program.priceDecimalPlaces, Program.amountDecimalPlaces);
            dispensers.Add(d);
            General.loadeddispensers[i - 1] = false;
        }
    }

    private void btnP_Click(object? sender, RoutedEventArgs? e)
    {
        try
        {
            if (sender == null)
            {
                return;
            }

            Button s = (Button)sender;
            // The button's Tag holds the dispenser id, so Tag 3 maps to dispensers[2]. A
            // non-numeric Tag throws and is logged below.
            int dispenserId = Convert.ToInt32(s.Tag);
            // This also rejects clicks made before load has filled the list, while Count is still
            // 0.
            if (dispenserId < 1 || dispenserId > dispensers.Count)
            {
                return;
            }

            if (openDispenserWindows.ContainsKey(dispenserId))
            {
                DispenserWindow existing = openDispenserWindows[dispenserId];
                if (existing.WindowState == WindowState.Minimized)
                {
                    existing.WindowState = WindowState.Normal;
                }

                existing.Activate();
                return;
            }

            DispenserWindow dialog = new DispenserWindow(dispensers[dispenserId - 1]);
            openDispenserWindows[dispenserId] = dialog;
            // The entry is removed only if it still maps to this dialog, so a newer window for the
            // same id is not dropped.
            dialog.Closed += (sender2, e2) =>
            {
                if (openDispenserWindows.ContainsKey(dispenserId) && openDispenserWindows[dispenserId] == dialog)
                {
                    openDispenserWindows.Remove(dispenserId);
                }
            };

            dialog.Show();
            dialog.Activate();
        }
        catch (Exception ex)
        {
            Utils.LogMsg("btnP_Click", logfile, ex);
        }
    }

    private void btnExit_Click(object? sender, RoutedEventArgs? e)
    {
        Close();
    }

    private void MainWindow_Closed(object? sender, EventArgs? e)
    {
        this.ShutdownSimulator();
    }

    private void ShutdownSimulator()
    {
        // Guards against running the shutdown twice.
        if (isClosing)
        {
            return;
        }

        isClosing = true;

        // Iterates over a copy because closing a window runs its Closed handler, which removes
        // entries from the dictionary.
        foreach (DispenserWindow window in openDispenserWindows.Values.ToList())
        {
            try
            {
                window.Close();
            }
            catch
            {
            }
        }
        openDispenserWindows.Clear();

        // Each dispose has its own try, so one failing port does not stop the others from being
        // disposed.
        try
        {
            dataport?.Dispose();
        }
        catch
        {
        }

        try
        {
            dispcommands?.Dispose();
        }
        catch
        {
        }

        try
        {
            configport?.Dispose();
        }
        catch
        {
        }

        try
        {
            p1002?.Dispose();
        }
        catch
        {
        }

        try
        {
            p1004?.Dispose();
        }
        catch
        {
        }

        foreach (Dispenser d in this.dispensers)
        {
            try
            {
                d.Stop();
            }
            catch
            {
            }
        }
    }

    public void sendTX(string message)
    {
        if (uiThread != null)
        {
            // Send blocks the caller until the text box has been updated on the UI thread.
            uiThread.Send(delegate (Object? state)
            {
                txtTXD.Text = message;
            }, null);
        }
    }

    public void sendRX(string message)
    {
        if (uiThread != null)
        {
            uiThread.Send(delegate (Object? state)
            {
                txtRXD.Text = message;
            }, null);
        }
    }

    public void sendDCTX(string message)
    {
        if (uiThread != null)
        {
            uiThread.Send(delegate (Object? state)
            {
                txtDispTX.Text = message;
            }, null);
        }
    }

    public void sendDCRX(string message)
    {
        if (uiThread != null)
        {
            uiThread.Send(delegate (Object? state)
            {
                txtDispRX.Text = message;
            }, null);
        }
    }
}
