using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.ReactiveUI;
using System;

namespace PumpSimulator
{
    internal class Program
    {
        // Initialization code. Don't use any Avalonia, third-party APIs or any
        // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        // yet and stuff might break.
        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace()
                .UseReactiveUI();


        /// <summary>
        /// Relative file name, so the log is written to the process working directory.
        /// </summary>
        public static string logfile="pumpsim.log";

        /// <summary>
        /// Decimal places default to zero, so values are formatted with no fractional digits until
        /// these are set.
        /// </summary>
        public static int amountDecimalPlaces { get; set; }=0;
        public static int priceDecimalPlaces { get; set; }=0;
        public static int volumeDecimalPlaces { get; set; }=0;

        public static string communicationPort { get; set; } = string.Empty;

        public static Boolean handleDownAuthMode = true;



    }
}
