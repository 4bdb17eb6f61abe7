/*
 * Entry point that runs the Velopack hook, then allows only one running instance through a named
 * system mutex before starting the Avalonia desktop lifetime. The mutex is released and disposed
 * once the UI lifetime returns or throws.
 */
using System;
using Avalonia;
using Avalonia.Logging;
using Avalonia.Controls.ApplicationLifetimes;
using Velopack;

namespace CalsaLia.Player.Desktop
{
    using System.Threading;

    internal static class Program
    {
        private static Mutex? _singleInstance;

        [STAThread]
        public static void Main(string[] args)
        {
            // Velopack hook — must be first, before any UI initialization
            try { VelopackApp.Build().Run(); }
            catch (Exception vpEx) { Console.WriteLine($"[Update] Velopack init: {vpEx.Message}"); }

            // Ownership is requested at creation; createdNew is false when another process already
            // holds this name, and this process then exits without starting the UI.
            _singleInstance = new Mutex(true, "LorreVan_SingleInstance", out var createdNew);
            if (!createdNew)
            {
                Console.WriteLine("[Startup] Another instance is already running. Exiting.");
                return;
            }

            try
            {
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            }
            finally
            {
                // ReleaseMutex throws if this thread does not own the mutex, so the exception is
                // ignored to let Dispose still run.
                try { _singleInstance.ReleaseMutex(); } catch { }
                _singleInstance.Dispose();
            }
        }

        /// <summary>
        /// Logs only warnings and more severe Avalonia events to trace output.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace(LogEventLevel.Warning);
    }
}
