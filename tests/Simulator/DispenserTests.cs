/*
 * Exercises one Dispenser model directly while its step thread runs: authorization, the limits on
 * amount and volume, overrun, jump to final, flow rate, pause and resume, and the totals booked
 * when a sale ends. The constructor sets prices and the static handleDownAuthMode flag, and
 * Dispose stops the thread and restores that flag, because it is shared with every other test.
 * Tests start sales through Sale, which authorizes, lifts a nozzle and waits for the step thread
 * to begin the sale.
 */
using PumpSimulator;
using PumpSimulator.Models;
using Xunit;

namespace Tests.Simulator;

/// <summary>
/// The dispenser's own rules, on the model with its step thread running.
/// </summary>
public class DispenserTests : IDisposable
{
    private readonly Dispenser d = new(1, 3, 3, 2);

    public DispenserTests()
    {
        Program.handleDownAuthMode = true;
        // Hose 1 costs 2.000 cash and 2.500 credit; hose 2 costs 1.000 either way.
        d.SetPrice(2.000m, 2.500m, 1);
        d.SetPrice(1.000m, 1.000m, 2);
    }

    public void Dispose()
    {
        d.Stop();
        // handleDownAuthMode is static, so it is put back for the tests that run after.
        Program.handleDownAuthMode = true;
    }

    /// <summary>
    /// Polls until the condition holds, and fails the test if it never does.
    /// </summary>
    private static void Wait(Func<bool> condition) => Assert.True(TestSupport.WaitUntil(condition), "dispenser did not get there");

    private void Lift(int hose, int mop)
    {
        d.selectedmop = mop;
        d.selectedhose = hose;
    }

    private void Sale(decimal amount, decimal volume, int hose = 1, int mop = 2)
    {
        // The sale can't start until a hose is selected.
        Assert.True(d.AuthDispenser(amount, volume, 0, 0, false, false, 4, false));
        Lift(hose, mop);
        Wait(() => d.saleinprocess);
    }

    [Fact]
    public void Authorize_sets_limits_and_the_sale_starts_when_a_nozzle_lifts()
    {
        Assert.True(d.AuthDispenser(1.00m, 0.4m, 0, 0, false, false, 4, false));
        Assert.True(d.authorized && d.armed);
        Assert.Equal("80", d.getStatusBytes());
        // With no nozzle lifted, no sale starts however long the dispenser waits.
        Thread.Sleep(250);
        Assert.False(d.saleinprocess);

        Lift(1, 2);
        Wait(() => d.saleinprocess);
        Assert.False(d.armed);
        // Mop 2 takes hose 1's cash price, 2.000.
        Assert.Equal((1, 2, 2.000m), (d.currenttransactionhose, d.currenttransactionmop, d.currenttransactionprice));
        Assert.Equal("C1", d.getStatusBytes());
        // A second authorize during the sale is refused.
        Assert.False(d.AuthDispenser(9m, 0m, 0, 0, false, false, 4, false));
        Assert.Equal(1.00m, d.authorizedamount);
    }

    [Fact]
    public void Handle_down_mode_decides_whether_an_authorize_with_every_nozzle_down_is_taken()
    {
        Program.handleDownAuthMode = false;
        // With the mode off, an authorize while every nozzle is down is refused, and one after a
        // lift is taken.
        Assert.False(d.AuthDispenser(1m, 0m, 0, 0, false, false, 4, false));
        Assert.False(d.authorized);
        Lift(2, 1);
        Assert.True(d.AuthDispenser(1m, 0m, 0, 0, false, false, 4, false));

        // The hose is put down and the authorization ended before the mode is switched back on.
        d.selectedhose = 0;
        d.Deauthorize();
        Program.handleDownAuthMode = true;
        Assert.True(d.AuthDispenser(1m, 0m, 0, 0, false, false, 4, false));
    }

    [Fact]
    public void An_amount_limit_stops_the_sale_at_that_amount()
    {
        Sale(0.50m, 0m);
        Wait(() => d.currentamount == 0.50m);
        Thread.Sleep(300);
        // 0.50 at 2.000 is 0.250; the flow stops, but the sale stays open.
        Assert.Equal((0.50m, 0.250m), (d.currentamount, d.currentvolume));
        Assert.True(d.saleinprocess);
    }

    [Fact]
    public void A_volume_limit_stops_the_sale_at_that_volume()
    {
        Sale(0m, 0.3m, mop: 1);
        Wait(() => d.currentvolume == 0.3m);
        Thread.Sleep(300);
        // Mop 1 takes hose 1's credit price 2.500, so 0.3 costs 0.75.
        Assert.Equal((0.75m, 0.3m), (d.currentamount, d.currentvolume));
    }

    [Fact]
    public void Overrun_lets_the_sale_pass_its_limit()
    {
        d.allowoverrun = true;
        Sale(0.20m, 0m);
        // The amount passes twice the 0.20 limit.
        Wait(() => d.currentamount > 0.40m);
    }

    [Fact]
    public void Jump_to_final_goes_straight_to_the_limit_and_clears_itself()
    {
        Sale(100.00m, 0m, hose: 1, mop: 2);
        d.jumptofinal = true;
        Wait(() => !d.jumptofinal);
        // 100.00 at 2.000 is 50.000, reached at once, and the flag is cleared by the dispenser.
        Assert.Equal((100.00m, 50.000m), (d.currentamount, d.currentvolume));

        d.selectedhose = 0;
        Wait(() => !d.saleinprocess);
        // Hose 2 at 1.000 makes the amount equal the volume, 7.50.
        Sale(0m, 7.5m, hose: 2, mop: 1);
        d.jumptofinal = true;
        Wait(() => !d.jumptofinal);
        Assert.Equal((7.50m, 7.5m), (d.currentamount, d.currentvolume));
    }

    [Fact]
    public void Flow_rate_sets_the_volume_of_each_step()
    {
        d.selectedflowrate = 0;
        Sale(0m, 0m);
        Thread.Sleep(300);
        // At flow rate 0, no volume is dispensed.
        Assert.Equal(0m, d.currentvolume);

        d.selectedflowrate = 50;
        Wait(() => d.currentvolume >= 0.15m);
        lock (d)
        {
            // At rate 50 the volume is a multiple of 0.05, and the amount is that volume at 2.000
            // rounded to cents.
            Assert.Equal(0m, d.currentvolume % 0.05m);
            Assert.Equal(Math.Round(d.currentvolume * 2.000m, 2), d.currentamount);
        }
    }

    [Fact]
    public void Pause_and_resume()
    {
        // With no sale, both pause and resume are refused.
        Assert.False(d.StopDispenser());
        Assert.False(d.ResumeDispenser());
        Sale(0m, 0m);

        decimal held;
        lock (d)
        {
            // Stopping and reading the volume under one lock means the held value comes after the
            // last step.
            Assert.True(d.StopDispenser());
            held = d.currentvolume;
        }
        Assert.Equal("E1", d.getStatusBytes());
        Thread.Sleep(300);
        Assert.Equal(held, d.currentvolume);

        Assert.True(d.ResumeDispenser());
        // A second resume is refused, since the sale is already running.
        Assert.False(d.ResumeDispenser());
        Wait(() => d.currentvolume > held);
    }

    [Fact]
    public void Hanging_up_books_cash_and_credit_sales_to_their_own_totals()
    {
        Sale(0.40m, 0m, hose: 1, mop: 2);
        Wait(() => d.currentamount == 0.40m);
        d.selectedhose = 0;
        Wait(() => !d.saleinprocess);
        Assert.True(d.saleready);
        Assert.False(d.authorized);
        Assert.Equal("10", d.getStatusBytes());
        // 0.40 at the cash price 2.000 is 0.200 volume, booked to cash only.
        Assert.Equal((0.40m, 0m, 0.200m), (d.totalcashsales[0], d.totalcreditsales[0], d.totalvolumedispensed[0]));
        // The amount of the finished sale is still readable after hang-up.
        Assert.Equal(0.40m, d.currentamount);

        Sale(0.50m, 0m, hose: 1, mop: 1);
        Assert.Equal(2.500m, d.currenttransactionprice);
        Wait(() => d.currentamount == 0.50m);
        // A credit sale ended by deauthorizing, not by hang-up, is still booked: 0.50 at 2.500
        // adds 0.200, for 0.400 in all.
        Assert.True(d.Deauthorize());
        Assert.False(d.saleinprocess || d.authorized || d.armed);
        Assert.Equal((0.40m, 0.50m, 0.400m), (d.totalcashsales[0], d.totalcreditsales[0], d.totalvolumedispensed[0]));
    }
}
