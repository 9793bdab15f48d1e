/*
 * Checks the main window and the settings dialog. Values that Sim writes to config.xml must reach
 * Program's static settings and each of the 16 dispensers, and OK in the settings dialog must
 * parse its fields into Program. The position buttons must open each dispenser window once, and
 * Exit must close every window and free the ports. These tests change Program's static fields, so
 * they set handleDownAuthMode back themselves, and tests in the assembly do not run in parallel.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using AlteRel;
using PumpSimulator;
using PumpSimulator.Views;
using Xunit;

namespace Tests.Simulator;

public class SettingsTests
{
    [AvaloniaFact]
    public void Config_xml_values_reach_Program_and_the_dispensers()
    {
        // Sim writes these decimal places into config.xml before the main window starts, so the
        // asserts show they were read back from the file.
        using var sim = new Sim(amountdp: 1, volumedp: 2, pricedp: 4);

        Assert.Equal("Ethernet", Program.communicationPort);
        Assert.Equal(1, Program.amountDecimalPlaces);
        Assert.Equal(2, Program.volumeDecimalPlaces);
        Assert.Equal(4, Program.priceDecimalPlaces);
        Assert.All(sim.Main.dispensers, d => Assert.Equal((1, 2, 4), (d.amountdecimals, d.volumedecimals, d.pricedecimals)));
        // Ids run from 1 to 16 in list order, which Sim.Dispenser's id - 1 indexing relies on.
        Assert.Equal(Enumerable.Range(1, 16), sim.Main.dispensers.Select(d => d.dispenserid));
    }

    [AvaloniaFact]
    public void OK_takes_the_dialogs_fields_and_the_handle_down_box()
    {
        File.Delete(Sim.ConfigFile);
        Program.handleDownAuthMode = true;
        var dialog = new SettingsWindow();
        dialog.Show();
        Sim.Pump(100);

        Assert.Equal("Ethernet", dialog.FindControl<ComboBox>("cmbPort").SelectedValue);
        dialog.FindControl<TextBox>("txtAmountDecimals").Text = "1";
        dialog.FindControl<TextBox>("txtVolumeDecimals").Text = "2";
        // The unparsable "x" ends up as 0 price decimals, while the valid entries are taken as
        // given.
        dialog.FindControl<TextBox>("txtPriceDecimals").Text = "x";
        dialog.FindControl<CheckBox>("chkHandleDown").IsChecked = false;
        Sim.Click(dialog.FindControl<Button>("btnOK"));
        Sim.Pump(50);

        Assert.False(dialog.IsVisible);
        Assert.Equal((1, 2, 0), (Program.amountDecimalPlaces, Program.volumeDecimalPlaces, Program.priceDecimalPlaces));
        Assert.False(Program.handleDownAuthMode);
        Assert.Equal("Ethernet", Program.communicationPort);
        // Restores the flag to the true value that Sim uses by default.
        Program.handleDownAuthMode = true;
    }
}

public class MainWindowTests
{
    [AvaloniaFact]
    public void A_position_button_opens_that_dispenser_once_and_Exit_closes_all_and_frees_the_ports()
    {
        using var sim = new Sim();
        // While Sim runs, every simulator port is bound, so none is reported available.
        Assert.All(Sim.Ports, p => Assert.False(Utils.isTCPPortAvailable(p)));

        sim.Click("btnP3");
        Sim.Pump(100);
        DispenserWindow third = Assert.IsType<DispenserWindow>(Assert.Single(sim.Opened, w => w is DispenserWindow));
        Assert.Equal("Dispenser 3", third.Title);
        // loadeddispensers is indexed by id - 1, so index 2 is dispenser 3.
        Assert.True(General.loadeddispensers[2]);

        third.WindowState = WindowState.Minimized;
        // A second click on an open dispenser's button restores the same minimized window instead
        // of opening another one.
        sim.Click("btnP3");
        Sim.Pump(100);
        Assert.Single(sim.Opened, w => w is DispenserWindow);
        Assert.Equal(WindowState.Normal, third.WindowState);

        sim.Click("btnP5");
        Sim.Pump(100);
        Assert.Equal(new[] { "Dispenser 3", "Dispenser 5" }, sim.Opened.OfType<DispenserWindow>().Select(w => w.Title));

        sim.Click("btnExit");
        Sim.Pump(100);
        Assert.False(sim.Main.IsVisible);
        Assert.All(sim.Opened, w => Assert.False(w.IsVisible));
        // The ports are waited on here rather than asserted at once after Exit.
        Sim.PumpUntil(() => Sim.Ports.All(Utils.isTCPPortAvailable));
    }
}
