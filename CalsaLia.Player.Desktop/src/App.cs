/*
 * Starts the desktop player on a classic desktop lifetime: loads the settings, builds the engine
 * and window, forwards each engine snapshot to the window and disposes the engine when the window
 * closes.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using PrivaTia.Config;

namespace CalsaLia.Player.Desktop
{
    public class App : Application
    {
        public override void Initialize() => Styles.Add(new FluentTheme());

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var engine = new PlayerEngine(DeviceConfig.Load());
                var window = new MainWindow();
                // Snapshots are raised on the engine's tick loop, off the UI thread, so Post moves
                // each update onto the UI thread.
                engine.SnapshotChanged += snapshot => Dispatcher.UIThread.Post(() => window.Show(snapshot));
                // Disposed off the UI thread, so its awaits do not wait for the blocked UI thread.
                window.Closed += (_, _) => Task.Run(() => engine.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5));
                desktop.MainWindow = window;
                engine.Start();
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
