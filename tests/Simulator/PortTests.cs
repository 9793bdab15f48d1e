/*
 * Exercises the simulator's TCP ports as a client would. The command port 10005 is driven through
 * Sim.Command over one kept connection, and the tests check its replies, the model changes and the
 * RX/TX display. Bad input must get a NAK, and a client that resets before its reply must not stop
 * the port. The logging tests check that 10003 answers ACK while 10002 and 10004 answer nothing,
 * that each port logs the lines it receives and sends, and that ports already held elsewhere are
 * logged while the main window keeps running.
 */
using System.Net;
using System.Net.Sockets;
using AlteRel;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PumpSimulator.Models;
using Xunit;
using static Tests.Simulator.Sim;

namespace Tests.Simulator;

public class CommandPortTests
{
    [AvaloniaFact]
    public void Commands_act_on_the_dispenser_and_D_shows_its_display()
    {
        using var sim = new Sim();
        Dispenser d = sim.Dispenser(2);

        // Command waits for each reply, so each change is applied before the next command is sent.
        Assert.Equal(ACK, Command("F02150"));
        Assert.Equal(100, d.selectedflowrate);
        Assert.Equal(ACK, Command("F02035"));
        Assert.Equal(35, d.selectedflowrate);
        // A single H command sets both the hose and the payment.
        Assert.Equal(ACK, Command("H0232"));
        Assert.Equal((3, 2), (d.selectedhose, d.selectedmop));
        Assert.Equal(ACK, Command("J02"));
        Assert.True(d.jumptofinal);
        Assert.Equal(ACK, Command("O02"));
        Assert.True(d.allowoverrun);

        // D answers with the amount, volume, price, hose, payment and flow rate in the current
        // culture. Here it shows H0 and M0 even though H set hose 3 and payment 2.
        string display = $"A{0m:N2}|V{0m:N3}|P{0m:N3}|H0|M0|F035";
        Assert.Equal(display, Command("D02"));
        // The RX and TX boxes show the last exchange only as the dispatcher runs.
        PumpUntil(() => sim.Find<TextBlock>("txtDispRX").Text == "D02" && sim.Find<TextBlock>("txtDispTX").Text == display);
    }

    [AvaloniaFact]
    public void Bad_input_gets_NAK()
    {
        using var sim = new Sim();
        // A dispenser number beyond the 16, a too-short command, an unknown letter and blanks each
        // get a NAK.
        Assert.Equal(NAK, Command("F17050"));
        Assert.Equal(NAK, Command("H17"));
        Assert.Equal(NAK, Command("F0"));
        Assert.Equal(NAK, Command("X01"));
        Assert.Equal(NAK, Command("   "));
        // D for an unknown dispenser gets no reply at all within 500 ms, unlike the other bad
        // input.
        Assert.Equal(string.Empty, Exchange(10005, "D17", 500));

        // A client gone before its reply is closed and the port goes on.
        SendAndReset(10005, "D01");
        Pump(300);
        // The kept connection is still answered after the reset client.
        Assert.Equal(ACK, Command("F02050"));
    }
}

public class LoggingPortTests
{
    [AvaloniaFact]
    public void Config_port_answers_ACK_and_control_and_diag_ports_only_log()
    {
        // Deletes old logs so the checks see only this run's lines.
        foreach (string f in new[] { "configport.txt", "P10002.txt", "P10004.txt" }) File.Delete(f);
        using var sim = new Sim();

        Assert.Equal(ACK, Exchange(10003, "CFG-1"));
        // The 300 ms wait ends with no reply, so Exchange returns empty.
        Assert.Equal(string.Empty, Exchange(10002, "CTL-2", 300));
        Assert.Equal(string.Empty, Exchange(10004, "DIAG-4", 300));

        // Log writes can trail the exchanges, so the test waits for the files and the ACK line.
        PumpUntil(() => File.Exists("P10002.txt") && File.Exists("P10004.txt") && File.ReadAllText("configport.txt").Contains("T-> ACK"));
        Assert.StartsWith("R-> CFG-1 ", File.ReadAllLines("configport.txt")[0]);
        Assert.StartsWith("T-> ACK ", File.ReadAllLines("configport.txt")[1]);
        Assert.StartsWith("R-> CTL-2 ", File.ReadAllText("P10002.txt"));
        Assert.StartsWith("R-> DIAG-4 ", File.ReadAllText("P10004.txt"));
    }

    [AvaloniaFact]
    public void Ports_already_in_use_are_logged_and_the_simulator_still_runs()
    {
        string[] logs = { "configport.txt", "P10002.txt", "P10004.txt", Path.Combine(Utils.LOG_DIRECTORY_NAME, "dataport.log"), Path.Combine(Utils.LOG_DIRECTORY_NAME, "dispcommands.log") };
        foreach (string f in logs) File.Delete(f);
        // Binds all five ports before Sim starts. Sim's startup probe still connects because these
        // listeners accept it, while the simulator's own binds fail.
        List<TcpListener> held = Ports.Select(p => new TcpListener(IPAddress.Any, p)).ToList();
        held.ForEach(l => l.Start());
        Sim sim = null;
        try
        {
            sim = new Sim();
            PumpUntil(() => logs.All(f => File.Exists(f) && File.ReadAllText(f).Contains("Address already in use")));
            Assert.True(sim.Main.IsVisible);
        }
        finally
        {
            // Stops the held listeners before Dispose, which waits until the ports are free.
            held.ForEach(l => l.Stop());
            sim?.Dispose();
        }
    }
}
