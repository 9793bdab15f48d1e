/*
 * Shows a settings dialog whose port list holds the machine's serial port names plus "Ethernet".
 * If config.xml exists, it copies the port and decimal-place values from its CONFIG element into
 * static fields on Program and closes at once. Otherwise OK copies the text boxes, checkbox and
 * chosen port into the same fields, while Cancel ends the whole process. Each handler logs
 * exceptions to Program.logfile instead of rethrowing.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using AlteRel;

namespace PumpSimulator.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        // The list is filled on Loaded, once the named controls exist.
        Loaded += SettingsWindow_Loaded;
    }

    private void SettingsWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            var ports = SerialPort.GetPortNames().ToList();
            // Added last, so there is a choice even when no serial ports are found.
            ports.Add("Ethernet");

            foreach (var port in ports)
            {
                cmbPort.Items.Add(port);
            }

            cmbPort.SelectedValue = "Ethernet";

            if (File.Exists("config.xml"))
            {
                var doc = new System.Xml.XmlDocument();
                doc.Load("config.xml");
                // Only a top-level node named CONFIG, in any letter case, is read; child names it
                // doesn't know are skipped.
                foreach (System.Xml.XmlNode node in doc)
                {
                    if (node.Name.Trim().ToUpper() == "CONFIG")
                    {
                        foreach (System.Xml.XmlNode child in node.ChildNodes)
                        {
                            switch (child.Name.ToUpper())
                            {
                                case "PORT":
                                    Program.communicationPort = child.InnerText;
                                    break;
                                case "AMOUNTDP":
                                    Program.amountDecimalPlaces = Utils.ParseInt(child.InnerText);
                                    break;
                                case "VOLUMEDP":
                                    Program.volumeDecimalPlaces = Utils.ParseInt(child.InnerText);
                                    break;
                                case "PRICEDP":
                                    Program.priceDecimalPlaces = Utils.ParseInt(child.InnerText);
                                    break;
                            }
                        }
                    }
                }
                // Any existing config.xml closes the dialog, even one without a CONFIG node. A
                // load or parse error jumps to the catch and leaves the window open.
                Close();
            }
        }
        catch (Exception ex)
        {
            Utils.LogMsg("SettingsWindow_Loaded", Program.logfile, ex);
        }
    }

    private void btnCancel_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // This ends the application, not just the dialog.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            Utils.LogMsg("btnCancel_Click", Program.logfile, ex);
        }
    }

    private void btnOK_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            Program.amountDecimalPlaces = Utils.ParseInt(txtAmountDecimals.Text);
            Program.volumeDecimalPlaces = Utils.ParseInt(txtVolumeDecimals.Text);
            Program.priceDecimalPlaces = Utils.ParseInt(txtPriceDecimals.Text);
            Program.handleDownAuthMode = chkHandleDown.IsChecked ?? false;

            // With nothing selected, the earlier port value is kept.
            if (cmbPort.SelectedValue != null)
                Program.communicationPort = cmbPort.SelectedValue.ToString() ?? "";

            Close();
        }
        catch (Exception ex)
        {
            Utils.LogMsg("btnOK", Program.logfile, ex);
        }
    }
}
