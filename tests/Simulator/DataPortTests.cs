/*
 * Plays a controller against the simulator's data port and checks the replies byte for byte, plus
 * the dispenser state each command leaves behind. Most facts go through the Sim helpers over the
 * simulator's socket port, while the last uses a pair of pseudo-terminals made by socat to reach
 * the serial port. In the sale fact the commands run in order: price, then authorize, then the
 * polls, each relying on the state the one before left.
 */
using System.Diagnostics;
using System.IO.Ports;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PumpSimulator;
using PumpSimulator.Models;
using Xunit;
using static Tests.Simulator.Sim;

namespace Tests.Simulator;

public class DataPortTests
{
    /// <summary>
    /// Gives count pairs of "00", so Idle(16) is 32 chars.
    /// </summary>
    private static string Idle(int count) => string.Concat(Enumerable.Repeat("00", count));

    [AvaloniaFact]
    public void A_sale_priced_authorized_lifted_and_hung_up_is_reported_with_its_totals()
    {
        using var sim = new Sim();
        Dispenser d = sim.Dispenser(1);

        // Before any price change the controller asks for configuration.
        Assert.Equal(Reply("04" + Idle(16)), Data("FE"));
        // Sets the cash price 3.000 and the credit price 2.900 on dispenser 1.
        Assert.Equal(ACK, Data("J011 003000002900"));
        Assert.Equal((3.000m, 2.900m), (d.pricecash[0], d.pricecredit[0]));

        Assert.Equal(ACK, Command("H0112"));
        Assert.Equal(ACK, Data("A011A000500000000"));
        // The authorized amount is 5.00.
        Assert.Equal(5.00m, d.authorizedamount);
        // The sale stops at the 5.00 limit.
        PumpUntil(() => d.currentamount == 5.00m);
        Assert.Equal(Reply("00C1" + Idle(15)), Data("FE"));
        // 5.00 at 3.000 is 1.667 to three places, which shows as 0000001667 here and in the
        // replies below.
        Assert.Equal(Reply("01H1M2$0000000500V0000001667P003000SC1T000000000000000000000000000000L000500"), Data("B01EHM$VPSTL"));

        Assert.Equal(ACK, Command("H0102"));
        // The sale has to end before its totals can be read.
        PumpUntil(() => !d.saleinprocess);

        Assert.Equal(Reply("0112000500001667"), Data("B01R"));
        Assert.Equal(Reply("0113" + "0000001667" + "0000000000" + "0000000500"), Data("I011"));
        Assert.Equal(Reply("00" + "10" + Idle(15)), Data("FE"));

        // RX and TX of the last exchange show on the main window.
        PumpUntil(() => sim.Find<TextBlock>("txtRXD").Text == Frame("FE") && sim.Find<TextBlock>("txtTXD").Text == Reply("00" + "10" + Idle(15)));
    }

    [AvaloniaFact]
    public void Authorize_forms_set_the_limits()
    {
        using var sim = new Sim();

        // 'X' control byte 08, then two 10-digit fields.
        Assert.Equal(ACK, Data("A012X08" + "0000001000" + "0000000000"));
        Assert.Equal((10.00m, 0m), (sim.Dispenser(1).authorizedamount, sim.Dispenser(1).authorizedvolume));
        // 'X' with population mode (0x20) carries a second hex byte, then 6-digit fields.
        Assert.Equal(ACK, Data("A024X2005" + "000700" + "001500"));
        Assert.Equal((7.00m, 1.500m), (sim.Dispenser(2).authorizedamount, sim.Dispenser(2).authorizedvolume));
        // 'E' after the hose: 10-digit fields after the control character.
        Assert.Equal(ACK, Data("A033EA" + "0000002000" + "0000003000"));
        Assert.Equal((20.00m, 3.000m), (sim.Dispenser(3).authorizedamount, sim.Dispenser(3).authorizedvolume));
        // Long form: 4-digit dispenser, tier, population mode, 10-digit amount and volume.
        Assert.Equal(ACK, Data("!A000400" + "0000001500" + "0000002500"));
        Assert.Equal((15.00m, 2.500m), (sim.Dispenser(4).authorizedamount, sim.Dispenser(4).authorizedvolume));
        Assert.True(sim.Dispenser(4).authorized && sim.Dispenser(4).armed);

        // Each form that is malformed gets NAK: a long form shorter than its layout, an unknown
        // letter after '!', a control byte that isn't hex, a nine-digit field and a short amount
        // field.
        Assert.Equal(NAK, Data("!A00170000000001500"));
        Assert.Equal(NAK, Data("!B000400" + "0000001500" + "0000002500"));
        Assert.Equal(NAK, Data("A012XZZ" + "0000001000" + "0000000000"));
        Assert.Equal(NAK, Data("A013EA" + "000000200"));
        Assert.Equal(NAK, Data("A011A00050000"));
    }

    [AvaloniaFact]
    public void Pause_continue_deauthorize_and_cancel()
    {
        using var sim = new Sim();
        Dispenser d = sim.Dispenser(1);
        Data("J011 003000002900");
        Command("H0111");
        Assert.Equal(ACK, Data("A011A000000000000"));
        // The sale must be under way before it can be paused.
        PumpUntil(() => d.currentvolume >= 0.3m);

        Assert.Equal(ACK, Data("C01"));
        decimal paused;
        // Volume is read under the dispenser's lock, so the value compared later comes from a
        // single step.
        lock (d) paused = d.currentvolume;
        Pump(300);
        Assert.Equal(paused, d.currentvolume);
        Assert.Equal(Reply("00E1" + Idle(15)), Data("FE"));
        Assert.Equal(ACK, Data("D01"));
        // Resuming a sale that isn't paused gets NAK.
        Assert.Equal(NAK, Data("D01"));
        PumpUntil(() => d.currentvolume > paused);

        // Ending the sale clears the flags and hoses, and the sale begun with H0111 is booked to
        // the credit totals.
        Assert.Equal(ACK, Data("N01"));
        Assert.False(d.saleinprocess || d.authorized);
        Assert.Equal((0, 0), (d.selectedhose, d.currenttransactionhose));
        Assert.True(d.totalcreditsales[0] > 0);
        // With no sale left, a pause gets NAK.
        Assert.Equal(NAK, Data("C01"));

        Assert.Equal(ACK, Data("A011A001000000000"));
        // Cancelling an authorization with no sale clears authorized, armed and saleready, and the
        // next poll reports idle.
        Assert.Equal(ACK, Data("B01C"));
        Assert.False(d.authorized || d.armed || d.saleready);
        Assert.Equal(Reply("00" + Idle(16)), Data("FE"));
    }

    [AvaloniaFact]
    public void Bad_frames_and_unknown_dispensers_get_NAK()
    {
        using var sim = new Sim();
        string good = Frame("J011 003000002900");

        // The final character is changed, so the frame no longer checks and gets NAK.
        Assert.Equal(NAK, Exchange(10001, good.Substring(0, good.Length - 1) + (char)(good[^1] + 1)));
        // Frames that are cut short also get NAK.
        Assert.Equal(NAK, Exchange(10001, "\x02J011 003000002900"));
        Assert.Equal(NAK, Exchange(10001, "\x02J011 003000002900\x03"));
        // Dispenser 17 is unknown, and so is refused.
        Assert.Equal(NAK, Data("J171 003000002900"));
        Assert.Equal(NAK, Data("A17"));
        Assert.Equal(NAK, Data("A1"));
        Assert.Equal(NAK, Data("N17"));
        Assert.Equal(NAK, Data("I171"));
        Assert.Equal(NAK, Data("R"));
        Assert.Equal(ACK, Data("Z"));
        // Unhandled commands get no answer at all.
        Assert.Equal(string.Empty, Exchange(10001, Frame("G01"), 500));
        // None of the refused price frames changed the price.
        Assert.Equal(0m, sim.Dispenser(1).pricecash[0]);

        // A controller gone before its reply is closed and the port goes on.
        SendAndReset(10001, Frame("FE"));
        Pump(300);
        // The port still answers after the controller dropped without reading.
        Assert.Equal(ACK, Data("Z"));
    }

    [AvaloniaFact]
    public void The_serial_port_answers_each_frame_whether_split_across_polls_or_sent_together()
    {
        // socat links two pseudo-terminals; the simulator opens one end and the test the other.
        string dir = TestSupport.NewTempDir();
        string simSide = Path.Combine(dir, "ttySIM"), posSide = Path.Combine(dir, "ttyPOS");
        using Process socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={simSide} pty,raw,echo=0,link={posSide}"));
        try
        {
            // The links exist only once socat has made them.
            PumpUntil(() => File.Exists(simSide) && File.Exists(posSide));
            using var sim = new Sim(port: simSide);
            using var line = new SerialPort(posSide, 9600, Parity.None, 8, StopBits.One);
            line.Open();
            string replies = string.Empty;
            // Text read so far is kept, since a reply may come in over several reads.
            void Expect(string reply) => PumpUntil(() => (replies += line.ReadExisting()) == reply);

            // Byte by byte, 20 ms apart, so the frame arrives across several 100 ms polls.
            foreach (byte b in Stubs.PosStandIn.Frame("J011 003000002900"))
            {
                line.Write(new[] { b }, 0, 1);
                Thread.Sleep(20);
            }
            Expect(ACK);
            Assert.Equal(3.000m, sim.Dispenser(1).pricecash[0]);

            replies = string.Empty;
            // Two frames go out in a single write, and each is answered in order: an ACK, then the
            // poll reply.
            byte[] both = Stubs.PosStandIn.Frame("J021 003100002900").Concat(Stubs.PosStandIn.Frame("FE")).ToArray();
            line.Write(both, 0, both.Length);
            Expect(ACK + Reply("00" + Idle(16)));
            Assert.Equal(3.100m, sim.Dispenser(2).pricecash[0]);
        }
        finally
        {
            // Killing socat in finally ends it even when an assertion fails.
            socat.Kill();
        }
    }
}
