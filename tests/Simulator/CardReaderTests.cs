/*
 * Drives dispenser 4's window and its card reader through a local host that reads and sends the
 * reader's XML frames. ReaderHarness starts the host, presses the start button and waits for the
 * connection and the opening heartbeat; its Next method walks the host's frame list with a cursor,
 * so each test must ask for frames in the order the terminal sends them. Each fact sends commands
 * wrapped by Command and checks the replies, the events and the window's labels.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Stubs;
using Xunit;
using static Tests.Simulator.Sim;

namespace Tests.Simulator;

/// <summary>
/// Dispenser 4's window with its card reader started against the card-reader host stand-in.
/// </summary>
public sealed class ReaderHarness : IDisposable
{
    public readonly DispenserWindowHarness W = new(4);
    public readonly ConexxusHost Host = new();

    /// <summary>
    /// The host must be listening before the button is pressed, or the terminal has nothing to
    /// connect to.
    /// </summary>
    public ReaderHarness()
    {
        Host.Start();
        W.Press("btnStartConexxus");
        Assert.Equal("Stop Conexxus", W.Get<Button>("btnStartConexxus").Content);
        // Exactly one terminal must be connected before any frame is awaited.
        PumpUntil(() => Host.TerminalCount == 1);
        // A heartbeat is the terminal's first frame.
        Assert.Contains("<Heartbeat/>", Next("Heartbeat"));
    }

    private int seen;

    /// <summary>
    /// The next frame, after those already taken, that holds the text; the frames skipped on the
    /// way are taken too.
    /// </summary>
    public string Next(string contains)
    {
        // found stays null unless a frame matches.
        string found = null;
        PumpUntil(() =>
        {
            List<string> frames = Host.Frames;
            // The scan starts at the cursor, so frames already taken are never matched again.
            for (int i = seen; i < frames.Count; i++)
            {
                if (frames[i].Contains(contains))
                {
                    found = frames[i];
                    // The cursor moves past the match, and so also past every frame skipped to
                    // reach it.
                    seen = i + 1;
                    return true;
                }
            }
            return false;
        });
        return found;
    }

    /// <summary>
    /// TerminalId 4 is the same number as the window's dispenser.
    /// </summary>
    public static string Command(string inner) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?><TerminalMessage><TerminalCommand TerminalId=\"4\">" + inner + "</TerminalCommand></TerminalMessage>";

    public void Dispose()
    {
        // The window is closed before the host, so the terminal shuts down while its host is still
        // up.
        W.Dispose();
        Host.Dispose();
    }
}

public class CardReaderTests
{
    [AvaloniaFact]
    public void Start_connects_and_the_terminal_answers_with_its_id_and_then_Stop_disconnects()
    {
        using var r = new ReaderHarness();

        r.Host.Send(ReaderHarness.Command("<GetTerminalIdCommand SequenceNumber=\"12\"/>"));
        string reply = r.Next("GetTerminalIdResponse");
        // The reply echoes the sequence number given in the command.
        Assert.Contains("<GetTerminalIdResponse TerminalId=\"4\" Success=\"true\" SequenceNumber=\"12\"/>", reply);
        // A sequence number past 32767 is echoed too.
        r.Host.Send(ReaderHarness.Command("<GetTerminalIdCommand SequenceNumber=\"40000\"/>"));
        Assert.Contains("SequenceNumber=\"40000\"", r.Next("GetTerminalIdResponse"));

        // The same button stops the reader; its text goes back and the terminal disconnects.
        r.W.Press("btnStartConexxus");
        Assert.Equal("Start Conexxus", r.W.Get<Button>("btnStartConexxus").Content);
        PumpUntil(() => r.Host.TerminalCount == 0);
    }

    [AvaloniaFact]
    public void A_frame_that_comes_with_the_start_of_the_next_is_answered_and_so_is_the_next()
    {
        using var r = new ReaderHarness();
        byte[] first = ConexxusHost.Frame(ReaderHarness.Command("<GetTerminalIdCommand SequenceNumber=\"30\"/>"));
        byte[] second = ConexxusHost.Frame(ReaderHarness.Command("<GetTerminalIdCommand SequenceNumber=\"31\"/>"));

        // The first frame arrives together with the first 40 bytes of the second; the pause lets
        // the terminal read that chunk before the rest is sent.
        r.Host.SendRaw(first.Concat(second.Take(40)).ToArray());
        Pump(200);
        r.Host.SendRaw(second.Skip(40).ToArray());

        // Both commands are answered, in the order they were sent.
        Assert.Contains("SequenceNumber=\"30\"", r.Next("GetTerminalIdResponse"));
        Assert.Contains("SequenceNumber=\"31\"", r.Next("GetTerminalIdResponse"));
    }

    [AvaloniaFact]
    public void When_the_host_closes_the_connection_even_inside_a_frame_the_terminal_connects_again()
    {
        using var r = new ReaderHarness();
        // Only the first 30 bytes of a frame are sent, so the connection is closed in the middle
        // of a frame.
        r.Host.SendRaw(ConexxusHost.Frame(ReaderHarness.Command("<GetTerminalIdCommand SequenceNumber=\"40\"/>")).Take(30).ToArray());
        Pump(200);
        r.Host.Dispose();

        // The new host is started after the old one is gone, and the terminal has 10 seconds to
        // connect to it.
        using var again = new ConexxusHost();
        again.Start();
        PumpUntil(() => again.TerminalCount == 1, 10000);
        // After reconnecting, the terminal again opens with a heartbeat.
        PumpUntil(() => again.Frames.Any(f => f.Contains("<Heartbeat/>")));
        // The new link answers a command, so the bytes left over from the broken frame don't spoil
        // it.
        again.Send(ReaderHarness.Command("<GetTerminalIdCommand SequenceNumber=\"41\"/>"));
        PumpUntil(() => again.Frames.Any(f => f.Contains("SequenceNumber=\"41\"")));
        // The reader stays started through the reconnect.
        Assert.Equal("Stop Conexxus", r.W.Get<Button>("btnStartConexxus").Content);
    }

    [AvaloniaFact]
    public void A_stored_prompt_is_shown_on_the_reader_display_and_an_unknown_one_is_refused()
    {
        using var r = new ReaderHarness();

        // Prompt 7 is stored first, so it can be displayed next.
        r.Host.Send(ReaderHarness.Command("<DisplayCommand><SetPromptDetailsCommand SequenceNumber=\"5\"><PromptDetails PromptId=\"7\" PromptText=\"Lift Nozzle\"/></SetPromptDetailsCommand></DisplayCommand>"));
        Assert.Contains("<SetPromptDetailsResponse Success=\"true\" SequenceNumber=\"5\"/>", r.Next("SetPromptDetailsResponse"));

        r.Host.Send(ReaderHarness.Command("<DisplayCommand><DisplayPromptCommand Id=\"7\" SequenceNumber=\"6\"/></DisplayCommand>"));
        Assert.Contains("<DisplayPromptResponse Message=\"OK\" Success=\"true\" SequenceNumber=\"6\"/>", r.Next("DisplayPromptResponse"));
        Assert.Equal("Lift Nozzle", r.W.Label("lblReaderDisplay"));

        // Id 9 was never stored, so the command fails and the display keeps its text.
        r.Host.Send(ReaderHarness.Command("<DisplayCommand><DisplayPromptCommand Id=\"9\" SequenceNumber=\"8\"/></DisplayCommand>"));
        Assert.Contains("Success=\"false\" SequenceNumber=\"8\"", r.Next("DisplayPromptResponse"));
        Assert.Equal("Lift Nozzle", r.W.Label("lblReaderDisplay"));
    }

    [AvaloniaFact]
    public void Swipe_Card_sends_card_position_terminal_state_and_chip_data()
    {
        using var r = new ReaderHarness();

        // A swipe sends three events in a fixed order, and Next has to ask for them in that order.
        r.W.Press("btnSwipeCard");
        Assert.Contains("CardPosition=\"InReader\"", r.Next("CardPositionChanged"));
        Assert.Contains("TerminalState=\"Busy\"", r.Next("TerminalStatusChanged"));
        Assert.Contains("<ChipCardData AtrData=", r.Next("ChipCardData"));
        // The most recent frame carries the terminal's id.
        Assert.Contains("TerminalId=\"4\"", r.Host.Frames.Last());
    }

    [AvaloniaFact]
    public void A_chip_transaction_with_magstripe_fallback_gives_its_responses_and_events_in_order()
    {
        using var r = new ReaderHarness();
        r.W.Press("btnSwipeCard");
        r.Next("ChipCardData");

        // The OpenChanged event comes before the response to the open command.
        r.Host.Send(ReaderHarness.Command("<ChipCardReaderCommand><OpenChipCardReaderCommand AllowMagStripeFallback=\"true\" Timeout=\"30\" SequenceNumber=\"20\"/></ChipCardReaderCommand>"));
        Assert.Contains("<OpenChanged Open=\"true\"/>", r.Next("<ChipCardReaderEvent><OpenChanged"));
        Assert.Contains("Success=\"true\" SequenceNumber=\"20\"", r.Next("OpenChipCardReaderResponse"));

        r.Host.Send(ReaderHarness.Command("<EMVModuleCommand><InitiateTransactionCommand SequenceNumber=\"21\"/></EMVModuleCommand>"));
        // The EMV state passes through Idle, ApplicationSelection and ApplicationSelected before
        // the selection event.
        Assert.Contains("EMVModuleState=\"Idle\"", r.Next("EMVModuleStatusChanged"));
        Assert.Contains("EMVModuleState=\"ApplicationSelection\"", r.Next("EMVModuleStatusChanged"));
        Assert.Contains("EMVModuleState=\"ApplicationSelected\"", r.Next("EMVModuleStatusChanged"));
        Assert.Contains("<EmvDataElement>9F0607A0000000031010</EmvDataElement>", r.Next("<ApplicationSelected>"));

        r.Host.Send(ReaderHarness.Command("<EMVModuleCommand><ContinueTransactionCommand QuickChip=\"true\" SequenceNumber=\"22\"/></EMVModuleCommand>"));
        Assert.Contains("SequenceNumber=\"22\" Success=\"true\"", r.Next("ContinueTransactionResponse"));
        // The transaction result is Denied.
        Assert.Contains("TransactionCompletionStatus=\"Denied\"", r.Next("TransactionResult"));

        r.Host.Send(ReaderHarness.Command("<EMVModuleCommand><CompleteOnlineTransactionCommand SequenceNumber=\"23\"/></EMVModuleCommand>"));
        // After the denial, completing online is refused as an invalid state; the card is then
        // reported out and the magstripe track 2 data follows.
        Assert.Contains("SequenceNumber=\"23\" Success=\"false\" Message=\"Invalid state\"", r.Next("CompleteOnlineTransactionResponse"));
        Assert.Contains("CardPosition=\"NoCard\"", r.Next("CardPositionChanged"));
        Assert.Contains("<Tracks TrackNumber=\"2\"", r.Next("MagStripeData"));

        // The fallback was for that one transaction only.
        r.Host.Send(ReaderHarness.Command("<EMVModuleCommand><CompleteOnlineTransactionCommand SequenceNumber=\"24\"/></EMVModuleCommand>"));
        r.Next("SequenceNumber=\"24\"");
        // Replies come in order, so once the answer to 25 arrives, any frame set off by 24 has
        // already arrived, and the count below is final.
        r.Host.Send(ReaderHarness.Command("<GetTerminalIdCommand SequenceNumber=\"25\"/>"));
        r.Next("SequenceNumber=\"25\"");
        Assert.Single(r.Host.Frames, f => f.Contains("MagStripeData"));
    }
}
