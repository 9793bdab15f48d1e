// Stand-ins for the programs and devices the simulator and AlteRel talk to, which these machines
// lack. One mode per stand-in; see the README.
namespace Stubs;

public static class Program
{
    public static int Main(string[] args)
    {
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        string[] rest = args.Skip(1).ToArray();
        switch (mode)
        {
            case "pos":
                return PosStandIn.Run(rest);
            case "conexxus":
                return ConexxusHost.Run(rest);
            case "lantronix":
                return LantronixDevice.Run(rest);
            default:
                Console.Error.WriteLine("usage: stubs pos [--serial PORT] MESSAGE...");
                Console.Error.WriteLine("       stubs conexxus");
                Console.Error.WriteLine("       stubs lantronix [bind] [address] [mask] [gateway] [name]");
                return 2;
        }
    }
}
