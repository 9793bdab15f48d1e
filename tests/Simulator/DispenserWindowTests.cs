/*
 * Drives a dispenser window through its controls in a headless Avalonia app and checks that the
 * Dispenser model and the window's labels follow. DispenserWindowHarness opens the window by
 * clicking the main window's position button, keeps its Sim and finds controls by name. Each test
 * builds one in a using block, so Dispose closes the simulator and waits for its ports. A sale
 * starts with an A message on the data port, sent through the static Data helper, and then the
 * hose radios lift and hang up the nozzle. PumpUntil runs the dispatcher until the dispenser's
 * state or a refreshed label changes.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PumpSimulator;
using PumpSimulator.Models;
using PumpSimulator.Views;
using Xunit;
using static Tests.Simulator.Sim;

namespace Tests.Simulator;

/// <summary>
/// A dispenser window opened from the main window's position button, as a user opens it.
/// </summary>
public sealed class DispenserWindowHarness : IDisposable
{
    /// <summary>
    /// Each harness has its own Sim, so each window comes with its own main window, config file and
    /// listening ports.
    /// </summary>
    public readonly Sim Sim = new();
    public readonly DispenserWindow Window;
    public readonly Dispenser Dispenser;

    /// <summary>
    /// The id picks both the btnP button and the Dispenser index, and Single throws unless that
    /// click opened exactly one dispenser window.
    /// </summary>
    public DispenserWindowHarness(int id = 1)
    {
        Sim.Click("btnP" + id);
        // Runs the dispatcher for 100 ms so the window opened by the click is in Opened before it
        // is looked up.
        Pump(100);
        Window = Sim.Opened.OfType<DispenserWindow>().Single();
        Dispenser = Sim.Dispenser(id);
        // Every harness sends this data-port message and requires an ACK before the test's own
        // steps, so each test starts from the same dispenser setup.
        Assert.Equal(ACK, Data("J011 003000002900"));
    }

    /// <summary>
    /// FindControl returns null for a name that is not in the window, so a wrong name surfaces as a
    /// NullReferenceException in Check, Press or Label.
    /// </summary>
    public T Get<T>(string name) where T : Control => Window.FindControl<T>(name);

    public void Check(string radio) => Get<RadioButton>(radio).IsChecked = true;

    /// <summary>
    /// Raises the click routed event directly through Sim.Click, without pointer input.
    /// </summary>
    public void Press(string button) => Click(Get<Button>(button));

    /// <summary>
    /// Null when the label has no content; otherwise the text is compared with strings formatted in
    /// the current culture.
    /// </summary>
    public string Label(string name) => Get<Label>(name).Content?.ToString();

    public void Dispose() => Sim.Dispose();
}

public class DispenserWindowTests
{
    /// <summary>
    /// h0 is the hung-up hose. During a sale, checking h3 leaves selectedhose at 1, and checking h0
    /// ends the sale and books it as credit, the default payment.
    /// </summary>
    [AvaloniaFact]
    public void Nozzle_buttons_lift_and_hang_up_and_another_hose_is_refused_during_a_sale()
    {
        using var w = new DispenserWindowHarness();
        Dispenser d = w.Dispenser;
        Assert.True(w.Get<RadioButton>("h0").IsChecked);

        w.Check("h2");
        Assert.Equal(2, d.selectedhose);
        w.Check("h1");
        Assert.Equal(1, d.selectedhose);

        Assert.Equal(ACK, Data("A011A000000000000"));
        // Waits until some volume has flowed so the hose change is tried while the sale is
        // running.
        PumpUntil(() => d.currentvolume >= 0.2m);
        w.Check("h3");
        Assert.Equal(1, d.selectedhose);
        Assert.True(d.saleinprocess);

        w.Check("h0");
        Assert.Equal(0, d.selectedhose);
        PumpUntil(() => !d.saleinprocess);
        Assert.True(d.totalcreditsales[0] > 0);
        // This is the first sale of a new simulator, so the volume total at index 0 equals this
        // sale's volume.
        Assert.Equal(d.currentvolume, d.totalvolumedispensed[0]);
    }

    /// <summary>
    /// rCash sets selectedmop to 2 and rCredit sets it to 1. The payment chosen before the nozzle
    /// lifts becomes the transaction's, and a change during the sale is refused.
    /// </summary>
    [AvaloniaFact]
    public void Cash_and_credit_set_the_payment_and_price_but_not_during_a_sale()
    {
        using var w = new DispenserWindowHarness();
        Dispenser d = w.Dispenser;
        Assert.True(w.Get<RadioButton>("rCredit").IsChecked);

        w.Check("rCash");
        Assert.Equal(2, d.selectedmop);
        w.Check("rCredit");
        Assert.Equal(1, d.selectedmop);
        w.Check("rCash");

        Assert.Equal(ACK, Data("A011A000000000000"));
        w.Check("h1");
        PumpUntil(() => d.currentamount > 0);
        // The sale took the cash payment and the cash price of 3.000.
        Assert.Equal((2, 3.000m), (d.currenttransactionmop, d.currenttransactionprice));

        w.Check("rCredit");
        // The mid-sale change to credit was refused, so the sale is booked as cash and the credit
        // total stays zero.
        Assert.Equal(2, d.selectedmop);
        w.Check("h0");
        PumpUntil(() => !d.saleinprocess);
        Assert.True(d.totalcashsales[0] > 0);
        Assert.Equal(0m, d.totalcreditsales[0]);
    }

    /// <summary>
    /// The keypad only takes digits after Accept Cash. E ends the entry and shows it on the reader
    /// display, and C clears the stored entry.
    /// </summary>
    [AvaloniaFact]
    public void Accept_Cash_enables_the_keypad_and_E_takes_the_entry()
    {
        using var w = new DispenserWindowHarness();
        Assert.Equal("Insert Card", w.Label("lblReaderDisplay"));

        w.Press("btnKeyPad7");
        w.Press("btnKeyPadE");
        // Pressing 7 and then E before Accept Cash records nothing.
        Assert.Equal("", w.Window.LastKeypadEntry);

        w.Press("btnAcceptCash");
        Assert.Equal("Enter Cash Amount", w.Label("lblReaderDisplay"));
        foreach (string key in new[] { "btnKeyPad2", "btnKeyPad0", "btnKeyPad5", "btnKeyPadE" }) w.Press(key);
        Assert.Equal("205", w.Window.LastKeypadEntry);
        Assert.Equal("205", w.Label("lblReaderDisplay"));

        // E ended the entry: further digits are dropped until Accept Cash again.
        w.Press("btnKeyPad9");
        w.Press("btnKeyPadE");
        Assert.Equal("205", w.Window.LastKeypadEntry);

        // C empties the stored entry even after E has ended it.
        w.Press("btnKeyPadC");
        Assert.Equal("", w.Window.LastKeypadEntry);
    }

    /// <summary>
    /// The slider, the overrun box, Override Preset and Jump to Final write through to the
    /// Dispenser. Labels change only when the window's periodic refresh runs, so label checks use
    /// PumpUntil rather than a single assert.
    /// </summary>
    [AvaloniaFact]
    public void Flow_overrun_jump_and_override_act_on_the_sale_and_the_refresh_shows_it()
    {
        using var w = new DispenserWindowHarness();
        Dispenser d = w.Dispenser;
        // Waits for the refresh to show both prices. With no sale running, both sale buttons must
        // still be disabled.
        PumpUntil(() => w.Label("lblPriceCash1") == $"{3.000m:C3}" && w.Label("lblPriceCredit1") == $"{2.900m:C3}");
        Assert.False(w.Get<Button>("btnOverridePreset").IsEnabled || w.Get<Button>("btnJumpFinalAmount").IsEnabled);

        w.Get<Slider>("trackBar1").Value = 40;
        Assert.Equal(40, d.selectedflowrate);
        w.Get<CheckBox>("chkAllowOverrun").IsChecked = true;
        Assert.True(d.allowoverrun);
        w.Get<CheckBox>("chkAllowOverrun").IsChecked = false;
        Assert.False(d.allowoverrun);

        Assert.Equal(ACK, Data("A011A050000001000"));
        w.Check("h1");
        // Both buttons were disabled without a sale, so the test waits until the refresh enables
        // them.
        PumpUntil(() => d.saleinprocess && w.Get<Button>("btnOverridePreset").IsEnabled && w.Get<Button>("btnJumpFinalAmount").IsEnabled);
        Assert.True(w.Get<CheckBox>("chkSaleInProcess").IsChecked);
        Assert.Equal($"{500.00m:C2}", w.Label("lblAuthorizedAmount"));
        Assert.Equal($"{1.000m:N3}", w.Label("lblAuthorizedVolume"));
        Assert.Equal($"{2.900m:C3}", w.Label("lblTransactionPrice"));

        // Override Preset: an empty amount changes nothing and leaves the dialog open.
        w.Press("btnOverridePreset");
        // Gives the dialog time to open and be recorded in Opened.
        Pump(100);
        EnterAmount dialog = w.Sim.Opened.OfType<EnterAmount>().Single();
        Click(dialog.FindControl<Button>("btnOK"));
        Assert.True(dialog.IsVisible);
        // The empty entry left the amount authorized by the A message in place.
        Assert.Equal(500.00m, d.authorizedamount);
        dialog.FindControl<TextBox>("txtAmount").Text = "1.45";
        Click(dialog.FindControl<Button>("btnOK"));
        Assert.False(dialog.IsVisible);
        Assert.Equal(1.45m, d.authorizedamount);

        // Jumping to final completes the sale at the new limit: 1.45 at the credit price of 2.900
        // gives a volume of 0.500. jumptofinal clears once the jump is done.
        w.Press("btnJumpFinalAmount");
        PumpUntil(() => !d.jumptofinal);
        Assert.Equal((1.45m, 0.500m), (d.currentamount, d.currentvolume));
        PumpUntil(() => w.Label("lblAmount") == $"{1.45m:C2}" && w.Label("lblVolume") == $"{0.5m:N3}");

        w.Check("h0");
        // Hanging up books the 1.45 to the credit total, leaves the cash total at zero and adds
        // the 0.5 volume.
        PumpUntil(() => w.Label("lblTotalCreditSales") == $"{1.45m:C2}");
        Assert.Equal($"{0m:C2}", w.Label("lblTotalCashSales"));
        Assert.Equal($"{0.5m:N3}", w.Label("lblTotalVolumeDispensed"));
        PumpUntil(() => !w.Get<Button>("btnOverridePreset").IsEnabled && w.Get<CheckBox>("chkSaleInProcess").IsChecked == false);
    }

    /// <summary>
    /// Cancel hides the dialog even with text entered and keeps the authorized amount from the A
    /// message, and btnClose hides the window.
    /// </summary>
    [AvaloniaFact]
    public void Cancel_closes_the_override_dialog_unchanged_and_Close_closes_the_window()
    {
        using var w = new DispenserWindowHarness();
        Assert.Equal(ACK, Data("A011A050000000000"));
        w.Check("h1");
        PumpUntil(() => w.Dispenser.saleinprocess);

        w.Press("btnOverridePreset");
        Pump(100);
        EnterAmount dialog = w.Sim.Opened.OfType<EnterAmount>().Single();
        dialog.FindControl<TextBox>("txtAmount").Text = "3";
        Click(dialog.FindControl<Button>("btnCancel"));
        Assert.False(dialog.IsVisible);
        Assert.Equal(500.00m, w.Dispenser.authorizedamount);

        w.Press("btnClose");
        Assert.False(w.Window.IsVisible);
    }
}
