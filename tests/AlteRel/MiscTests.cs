/*
 * Covers small Utils helpers and two types: sequence numbers that wrap, enum display names, file
 * moves, deletion, lock detection and checksums, and network and serial helpers. File tests work
 * in a fresh temporary folder per test instance, removed in Dispose.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using AlteRel;
using Xunit;

namespace Tests.AlteRel;

public class SeqNumberTests
{
    [Fact]
    public void Gives_each_value_then_wraps_to_min()
    {
        var seq = new SeqNumber(5, 7);
        // Increase returns the current value and then advances, wrapping from max back to min.
        // After the fourth call returns 5, CurValue already holds the next value, 6.
        Assert.Equal(new[] { 5, 6, 7, 5 }, new[] { seq.Increase(), seq.Increase(), seq.Increase(), seq.Increase() });
        Assert.Equal(6, seq.CurValue);
        // With one argument the first value returned is 1.
        Assert.Equal(1, new SeqNumber(3).Increase());
    }

    [Fact]
    public void Refuses_min_above_max_and_max_out_of_range()
    {
        Assert.Throws<ArgumentException>(() => new SeqNumber(5, 4));
        // A max of int.MaxValue is refused, while int.MaxValue - 1 is accepted even as both
        // bounds.
        Assert.Throws<ArgumentException>(() => new SeqNumber(1, int.MaxValue));
        Assert.Equal(int.MaxValue - 1, new SeqNumber(int.MaxValue - 1, int.MaxValue - 1).Increase());
    }
}

public class EnumExtensionsTests
{
    private enum Fuel
    {
        [Description("Unleaded 95")] Unleaded,
        Diesel,
    }

    [Fact]
    public void DisplayName_uses_the_description_when_there_is_one()
    {
        Assert.Equal("Unleaded 95", Fuel.Unleaded.DisplayName());
        Assert.Equal("Diesel", Fuel.Diesel.DisplayName());
        // A value with no enum member falls back to its number as text.
        Assert.Equal("9", ((Fuel)9).DisplayName());
    }
}

public class FileTests : IDisposable
{
    private readonly string root = TestSupport.NewTempDir();

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Creates any missing parent folders so nested relative paths can be written in one call.
    /// </summary>
    private string Make(string relative, string text = "x")
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void MoveDirContents_moves_files_and_folders_but_not_the_log_config_or_a_busy_txt()
    {
        Make("src/a.dat");
        Make("src/keep.log");
        Make("src/config.xml");
        Make("src/busy.txt");
        Make("src/free.txt");
        Make("src/sub/inner.dat");
        Make("dst/sub/old.dat");
        string src = Path.Combine(root, "src"), dst = Path.Combine(root, "dst");

        bool moved;
        // The exclusive handle stays open during the move, so busy.txt cannot be moved and must
        // stay behind.
        using (File.Open(Path.Combine(src, "busy.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            moved = Utils.MoveDirContents(src, dst, "keep.log");
        }

        Assert.True(moved);
        Assert.True(File.Exists(Path.Combine(dst, "a.dat")));
        Assert.True(File.Exists(Path.Combine(dst, "free.txt")));
        Assert.True(File.Exists(Path.Combine(dst, "sub", "inner.dat")));
        // The old file in the destination's sub folder is gone, so that folder is replaced rather
        // than merged.
        Assert.False(File.Exists(Path.Combine(dst, "sub", "old.dat")));
        // config.xml stays in the source without being named in the call, next to the named log
        // and the locked file.
        Assert.Equal(new[] { "busy.txt", "config.xml", "keep.log" }, Directory.GetFiles(src).Select(Path.GetFileName).Order());
        // A missing source folder gives false instead of throwing.
        Assert.False(Utils.MoveDirContents(Path.Combine(root, "missing"), dst, "keep.log"));
    }

    [Fact]
    public void DeleteDirectory_removes_a_tree_and_ignores_a_missing_one()
    {
        Make("tree/a/b/c.txt");
        Utils.DeleteDirectory(Path.Combine(root, "tree"), "test-delete.log");
        Assert.False(Directory.Exists(Path.Combine(root, "tree")));
        // Deleting a folder that no longer exists must complete without an exception.
        Utils.DeleteDirectory(Path.Combine(root, "tree"), "test-delete.log");
    }

    [Fact]
    public void IsFileInUse_sees_an_exclusive_handle()
    {
        string path = Make("locked.txt");
        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // A handle opened with FileShare.None makes the check report true; once it is closed
            // the check reports false.
            Assert.True(Utils.IsFileInUse(path));
        }
        Assert.False(Utils.IsFileInUse(path));
    }

    [Fact]
    public void FileCheckSumSHA2_is_the_lower_case_sha256()
    {
        string path = Make("sum.txt", "fuel");
        // The expected value is the lower-case hex SHA-256 of the file's UTF-8 text. A missing
        // file gives an empty string.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("fuel"))).ToLower(), Utils.FileCheckSumSHA2(path));
        Assert.Equal(string.Empty, Utils.FileCheckSumSHA2(Path.Combine(root, "none.txt")));
    }
}

public class NetworkTests
{
    [Fact]
    public void isTCPPortAvailable_sees_a_listener()
    {
        // Port 0 lets the system pick a free port, which is then read back from the listener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.False(Utils.isTCPPortAvailable(port));
        listener.Stop();
        Assert.True(Utils.isTCPPortAvailable(port));
    }

    [Fact]
    public void ParseIPAddr_reads_four_numbers_and_zeroes_bad_text()
    {
        Assert.Equal(new[] { 192, 168, 1, 5 }, Utils.ParseIPAddr("192.168.1.5"));
        // A non-numeric part or a fifth part makes the whole result four zeros.
        Assert.Equal(new[] { 0, 0, 0, 0 }, Utils.ParseIPAddr("10.0.x.1"));
        Assert.Equal(new[] { 0, 0, 0, 0 }, Utils.ParseIPAddr("1.2.3.4.5"));
        Assert.True(Utils.IsInt('7'));
        Assert.False(Utils.IsInt('a'));
    }

    [Fact]
    public void GetIPv4Subnets_gives_each_non_loopback_address_with_its_network()
    {
        // Each network address must equal the local address ANDed byte by byte with its mask. A
        // machine with no such interfaces passes without checking anything.
        foreach (var (network, mask, local) in Utils.GetIPv4Subnets())
        {
            Assert.False(IPAddress.IsLoopback(local));
            byte[] ip = local.GetAddressBytes(), m = mask.GetAddressBytes();
            Assert.Equal(ip.Select((b, i) => (byte)(b & m[i])), network.GetAddressBytes());
        }
    }

    [Fact]
    public void getSerialPorts_lists_the_machines_ports()
    {
        List<string> ports = Utils.getSerialPorts();
        Assert.Equal(System.IO.Ports.SerialPort.GetPortNames(), ports);
        // The test also expects to run on Linux.
        Assert.True(Utils.IsLinux());
    }
}
