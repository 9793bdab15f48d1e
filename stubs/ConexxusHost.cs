// Stand-in for the card-reader host that each dispenser window's card-reader terminal
// (PumpSimulator.Class.Conexxus) connects to over TLS at 127.0.0.1:9700. Frames are a 4-byte
// big-endian length and the XML text, one byte per character. It makes its own self-signed
// certificate and stores it where the terminal looks for it, so the terminal trusts it by
// thumbprint.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlteRel;

namespace Stubs;

public sealed class ConexxusHost : IDisposable
{
    public const int Port = 9700;

    public static string ReaderDirectory => Path.Combine(Utils.PIE_DATA_DIRECTORY_NAME, "READER");

    private readonly List<SslStream> terminals = new();
    private readonly List<string> frames = new();
    private X509Certificate2 certificate;
    private TcpListener listener;

    /// <summary>
    /// Raised on a terminal's reader thread for every frame received.
    /// </summary>
    public event Action<string> FrameReceived;

    public int TerminalCount
    {
        get { lock (terminals) return terminals.Count; }
    }

    /// <summary>
    /// Every frame received so far, oldest first.
    /// </summary>
    public List<string> Frames
    {
        get { lock (frames) return frames.ToList(); }
    }

    public void Start()
    {
        certificate = CreateAndStoreCertificate();
        listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        new Thread(AcceptTerminals) { IsBackground = true }.Start();
    }

    /// <summary>
    /// A self-signed certificate for localhost, stored with its password as
    /// READER/certificate.p12 and certificate.pwd.
    /// </summary>
    private static X509Certificate2 CreateAndStoreCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

        string password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        byte[] pfx = created.Export(X509ContentType.Pkcs12, password);
        Directory.CreateDirectory(ReaderDirectory);
        File.WriteAllBytes(Path.Combine(ReaderDirectory, "certificate.p12"), pfx);
        File.WriteAllText(Path.Combine(ReaderDirectory, "certificate.pwd"), password);
        return X509CertificateLoader.LoadPkcs12(pfx, password);
    }

    private void AcceptTerminals()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = listener.AcceptTcpClient();
            }
            catch
            {
                return;
            }
            new Thread(() => ServeTerminal(client)) { IsBackground = true }.Start();
        }
    }

    private void ServeTerminal(TcpClient client)
    {
        using (client)
        using (var ssl = new SslStream(client.GetStream(), false))
        {
            try
            {
                ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12 | SslProtocols.Tls13, false);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("TLS handshake failed: " + ex.Message);
                return;
            }
            lock (terminals) terminals.Add(ssl);
            try
            {
                // The terminal closing its end ends the loop with EndOfStreamException, an IOException.
                var header = new byte[4];
                while (true)
                {
                    ssl.ReadExactly(header);
                    int length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
                    var payload = new byte[length];
                    ssl.ReadExactly(payload);
                    string frame = Encoding.Latin1.GetString(payload);
                    lock (frames) frames.Add(frame);
                    FrameReceived?.Invoke(frame);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                lock (terminals) terminals.Remove(ssl);
            }
        }
    }

    /// <summary>
    /// Sends one frame to every connected terminal, header and text in one write. Returns how
    /// many terminals it went to.
    /// </summary>
    public int Send(string xml) => SendRaw(Frame(xml));

    /// <summary>
    /// The 4-byte big-endian length and the text, one byte per character.
    /// </summary>
    public static byte[] Frame(string xml)
    {
        byte[] text = Encoding.Latin1.GetBytes(xml);
        var frame = new byte[4 + text.Length];
        frame[0] = (byte)(text.Length >> 24);
        frame[1] = (byte)(text.Length >> 16);
        frame[2] = (byte)(text.Length >> 8);
        frame[3] = (byte)text.Length;
        Buffer.BlockCopy(text, 0, frame, 4, text.Length);
        return frame;
    }

    /// <summary>
    /// Writes the bytes as they are, in one write, to every connected terminal. Returns how many
    /// terminals they went to.
    /// </summary>
    public int SendRaw(byte[] data)
    {
        int sent = 0;
        lock (terminals)
        {
            foreach (SslStream terminal in terminals)
            {
                try
                {
                    terminal.Write(data);
                    sent++;
                }
                catch (IOException)
                {
                }
            }
        }
        return sent;
    }

    public void Dispose()
    {
        listener?.Stop();
        lock (terminals)
        {
            foreach (SslStream terminal in terminals) terminal.Dispose();
        }
    }

    /// <summary>
    /// The stand-in's command: prints every frame and sends each line of standard input as one
    /// frame to every connected terminal.
    /// </summary>
    public static int Run(string[] args)
    {
        using var host = new ConexxusHost();
        host.FrameReceived += frame => Console.WriteLine("R<- " + frame);
        host.Start();
        Console.WriteLine($"card-reader host on 127.0.0.1:{Port}, certificate in {ReaderDirectory}");
        Console.WriteLine("each line typed is sent as one frame to every terminal; end with Ctrl-D");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            Console.WriteLine($"T-> ({host.Send(line)} terminals) {line}");
        }
        return 0;
    }
}
