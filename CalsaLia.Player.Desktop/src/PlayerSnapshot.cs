/*
 * An immutable record of one moment of player state: device identity, connection, playback, clock
 * calibration, cache and RAM usage, schedule position, and adoption or update status. Every
 * property is init-only, so a new state is made with a with-expression instead of by changing
 * fields. Record value equality means two snapshots with the same values compare equal. Empty is
 * the starting value before any real state exists.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalsaLia.Player.Desktop
{
    /// <summary>
    /// Immutable snapshot of app state, rendered by the Avalonia UI.
    /// </summary>
    public sealed record PlayerSnapshot
    {
        /// <summary>
        /// Only StatusText is set here, so every other property keeps its initializer default, such
        /// as Role "audio", GlobalSpeed 1.0 and CurrentSlotIndex -1.
        /// </summary>
        public static readonly PlayerSnapshot Empty = new()
        {
            StatusText = "Starting…"
        };

        public string DeviceName { get; init; } = "";
        public string Version { get; init; } = "";
        public string Role { get; init; } = "audio";
        public string? AccountName { get; init; }
        public string IpAddress { get; init; } = "";
        public bool OnlineIntent { get; init; }
        public bool IsConnected { get; init; }
        public string StatusText { get; init; } = "";

        public bool IsPlaying { get; init; }
        public string? TrackName { get; init; }
        public string? PlaylistName { get; init; }
        public double Position { get; init; }
        public double Duration { get; init; }
        public double DriftMs { get; init; }
        public string? NextFileName { get; init; }
        public string? NextPlaylistName { get; init; }
        public string? NextStartTime { get; init; }

        /// <summary>
        /// Defaults to 1.0 rather than zero, unlike the other numeric properties.
        /// </summary>
        public double GlobalSpeed { get; init; } = 1.0;
        public double ClockOffsetMs { get; init; }
        public double RoundTripMs { get; init; }
        public bool Calibrated { get; init; }

        public int CachedFileCount { get; init; }
        public long FreeSpaceMb { get; init; }
        public int RamHotCount { get; init; }
        public long RamUsedMb { get; init; }
        public long RamCapMb { get; init; }
        public bool RamEnabled { get; init; }
        public string CacheTier { get; init; } = "sd";
        public long FreeRamMb { get; init; }
        public long TotalRamMb { get; init; }

        public string? ScheduleName { get; init; }
        public string? TimeZone { get; init; }
        /// <summary>
        /// Starts at -1 rather than 0, so a fresh snapshot does not point at the first slot.
        /// </summary>
        public int CurrentSlotIndex { get; init; } = -1;
        public int TotalSlotsToday { get; init; }

        public bool IsIdentifying { get; init; }
        public bool IsWaitingForAdoption { get; init; }
        public string AdoptionCode { get; init; } = "";
        public bool UpdateReady { get; init; }
        public string? UpdateVersion { get; init; }
    }
}
