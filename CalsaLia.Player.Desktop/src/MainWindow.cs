/*
 * Renders a PlayerSnapshot as text: a title, a status line, an identify banner and an adoption
 * code that appear only when the snapshot asks for them, and a monospaced block of aligned
 * details. Show overwrites every label from the snapshot it is given, so the window keeps no state
 * between calls, and as it touches Avalonia controls it has to run on the UI thread.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalsaLia.Player.Desktop
{
    /// <summary>
    /// Shows the latest PlayerSnapshot as plain labelled text.
    /// </summary>
    public class MainWindow : Window
    {
        private readonly TextBlock _title = new() { FontSize = 24, FontWeight = FontWeight.Bold };
        private readonly TextBlock _status = new() { FontSize = 16, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _banner = new() { FontSize = 20, FontWeight = FontWeight.Bold, Padding = new Avalonia.Thickness(8), Background = Brushes.Gold, IsVisible = false };
        private readonly TextBlock _code = new() { FontSize = 32, FontWeight = FontWeight.Bold, IsVisible = false };
        private readonly TextBlock _details = new() { FontFamily = new FontFamily("monospace"), FontSize = 13 };

        public MainWindow()
        {
            Title = "CalsaLia Player";
            Width = 560;
            Height = 640;
            Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Margin = new Avalonia.Thickness(16),
                    Spacing = 8,
                    Orientation = Orientation.Vertical,
                    Children = { _title, _status, _banner, _code, _details }
                }
            };
            // Fills the labels from the empty snapshot so the window has text before the engine's
            // first tick.
            Show(PlayerSnapshot.Empty);
        }

        public void Show(PlayerSnapshot s)
        {
            _title.Text = string.IsNullOrEmpty(s.DeviceName) ? "CalsaLia Player" : s.DeviceName;
            _status.Text = s.StatusText;
            _banner.IsVisible = s.IsIdentifying;
            _banner.Text = $"IDENTIFYING — this is {s.DeviceName}";
            _code.IsVisible = s.IsWaitingForAdoption;
            _code.Text = $"Adoption code: {s.AdoptionCode}";
            // Null names fall back to dashes or placeholders, Position and Duration go through
            // Time, and the slot is shown 1-based, so index 2 with 7 slots reads "3 of 7" while -1
            // reads a dash.
            _details.Text = string.Join(Environment.NewLine,
                $"Version      {s.Version}   Role {s.Role}   IP {s.IpAddress}",
                $"Account      {s.AccountName ?? "(not adopted)"}",
                $"Connection   {(s.IsConnected ? "connected" : "disconnected")}{(s.OnlineIntent ? "" : " (offline mode)")}",
                $"Update       {(s.UpdateReady ? $"{s.UpdateVersion} ready, applied on exit" : "none")}",
                "",
                $"Playing      {(s.IsPlaying ? s.TrackName : "—")}",
                $"Playlist     {s.PlaylistName ?? "—"}",
                $"Position     {Time(s.Position)} / {Time(s.Duration)}",
                $"Drift        {s.DriftMs:F0} ms   Speed {s.GlobalSpeed:F5}",
                $"Next         {s.NextFileName ?? "(silence)"} {s.NextPlaylistName} at {s.NextStartTime ?? "—"}",
                "",
                $"Clock offset {s.ClockOffsetMs:F0} ms   Round trip {s.RoundTripMs:F0} ms   {(s.Calibrated ? "calibrated" : "not calibrated")}",
                "",
                $"Cache        {s.CachedFileCount} files, {s.FreeSpaceMb} MB free, playing from {s.CacheTier}",
                $"RAM tier     {(s.RamEnabled ? $"{s.RamHotCount} files, {s.RamUsedMb}/{s.RamCapMb} MB" : "off")}",
                $"Memory       {s.FreeRamMb} MB free of {s.TotalRamMb} MB",
                "",
                $"Schedule     {s.ScheduleName ?? "(none)"} ({s.TimeZone ?? "—"})",
                $"Slot         {(s.CurrentSlotIndex >= 0 ? $"{s.CurrentSlotIndex + 1} of {s.TotalSlotsToday}" : "—")}");
        }

        /// <summary>
        /// Negative seconds count as 0 and the rest is cut to whole minutes and seconds, so 75.4
        /// gives 1:15 and -1 gives 0:00.
        /// </summary>
        private static string Time(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"m\:ss");
    }
}
