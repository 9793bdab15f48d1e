using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using AlteRel;
using PumpSimulator;
using PumpSimulator.Models;
using PumpSimulator.ViewModels;
using PumpSimulator.Views;

[assembly: AvaloniaTestApplication(typeof(Tests.Simulator.TestAppBuilder))]

namespace Tests.Simulator;

public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseReactiveUI().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// A MainWindow shown as the program shows it, with a config.xml in the working folder so the
/// settings dialog closes by itself. Dispose closes it and waits until its ports are free.
/// </summary>
public sealed class Sim : IDisposable
{
    public static readonly int[] Ports = { 10001, 10002, 10003, 10004, 10005 };
    public const string ConfigFile = "config.xml";

    public readonly MainWindow Main;
    private readonly List<Window> opened = new();
    private readonly IDisposable openedHandler;

    public Sim(int amountdp = 2, int volumedp = 3, int pricedp = 3, bool handleDown = true, string port = "Ethernet")
    {
        Program.handleDownAuthMode = handleDown;
        File.WriteAllText(ConfigFile, $"<CONFIG><PORT>{port}</PORT><AMOUNTDP>{amountdp}</AMOUNTDP><VOLUMEDP>{volumedp}</VOLUMEDP><PRICEDP>{pricedp}</PRICEDP></CONFIG>");
        openedHandler = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), OnOpened);
        Main = new MainWindow { DataContext = new MainWindowViewModel() };
        Main.Show();
        PumpUntil(() => Main.dispensers.Count == 16 && (port != "Ethernet" || Accepts(10001)) && Accepts(10005), 15000);
    }

    private void OnOpened(object sender, RoutedEventArgs e)
    {
        if (sender is Window w) opened.Add(w);
    }

    public IReadOnlyList<Window> Opened => opened;

    public Dispenser Dispenser(int id) => Main.dispensers[id - 1];

    public T Find<T>(string name) where T : Control => Main.FindControl<T>(name);

    public void Click(string button) => Click(Find<Button>(button));

    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public void Dispose()
    {
        foreach (TcpClient c in connections.Values) c.Dispose();
        connections.Clear();
        if (Main.IsVisible) Main.Close();
        Pump(200);
        PumpUntil(() => Ports.All(p => Utils.isTCPPortAvailable(p)), 10000);
        File.Delete(ConfigFile);
        openedHandler.Dispose();
    }

    /// <summary>
    /// Keeps the UI thread running (the ports wait for it to show RX and TX) until the condition
    /// holds; fails after the timeout.
    /// </summary>
    public static void PumpUntil(Func<bool> condition, int timeoutMs = 8000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in " + timeoutMs + " ms");
            RunDispatcher(10);
        }
    }

    public static void Pump(int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until)
        {
            RunDispatcher(10);
        }
    }

    /// <summary>
    /// A short run of the dispatcher's loop: its jobs and its timers (the windows' refresh).
    /// </summary>
    private static void RunDispatcher(int ms)
    {
        using var cts = new CancellationTokenSource(ms);
        Dispatcher.UIThread.MainLoop(cts.Token);
    }

    public static T Await<T>(Task<T> task)
    {
        PumpUntil(() => task.IsCompleted, 15000);
        return task.GetAwaiter().GetResult();
    }

    private static bool Accepts(int port)
    {
        try
        {
            using var c = new TcpClient();
            c.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// STX, text, ETX and the check digit, as the forecourt controller frames a message.
    /// </summary>
    public static string Frame(string text) => Encoding.ASCII.GetString(Stubs.PosStandIn.Frame(text));

    /// <summary>
    /// Sends raw text on a new connection and returns what comes back within the wait (empty when
    /// nothing does).
    /// </summary>
    public static string Exchange(int port, string raw, int waitMs = 1500) => Await(Task.Run(() =>
    {
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        return Transfer(client, raw, waitMs);
    }));

    /// <summary>
    /// Sends raw text on a new connection and resets it at once, as a host that goes away before
    /// the reply.
    /// </summary>
    public static void SendAndReset(int port, string raw)
    {
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        client.Client.Send(Encoding.ASCII.GetBytes(raw));
        client.LingerState = new LingerOption(true, 0);
    }

    private static string Transfer(TcpClient client, string raw, int waitMs)
    {
        NetworkStream s = client.GetStream();
        s.ReadTimeout = waitMs;
        byte[] data = Encoding.ASCII.GetBytes(raw);
        s.Write(data, 0, data.Length);
        var buf = new byte[4096];
        try
        {
            int n = s.Read(buf, 0, buf.Length);
            return Encoding.ASCII.GetString(buf, 0, n);
        }
        catch (IOException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// One connection a port for the life of the simulator, as a host keeps it: the port then
    /// answers and shows each message in turn.
    /// </summary>
    private static readonly Dictionary<int, TcpClient> connections = new();

    private static string Send(int port, string raw) => Await(Task.Run(() =>
    {
        if (!connections.TryGetValue(port, out TcpClient client))
        {
            client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            connections[port] = client;
        }
        return Transfer(client, raw, 1500);
    }));

    public static string Data(string text) => Send(10001, Frame(text));

    public static string Command(string text) => Send(10005, text);

    public const string ACK = "\x06";
    public const string NAK = "\x15";

    /// <summary>
    /// ACK and the framed payload, as the data port answers a request for information.
    /// </summary>
    public static string Reply(string payload) => ACK + Frame(payload);
}
