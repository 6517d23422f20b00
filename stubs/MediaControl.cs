// Stand-in for Windows' global media controls (Windows.Media.Control, a service of Windows), with only the members
// that MediaWatcher uses. It reports the player that media.json in the desktop folder (see Desktop) describes, acts
// on it as that player would, and raises CurrentSessionChanged whenever media.json is written, created or removed.
using System.Text.Json;
using System.Text.Json.Nodes;
using Standin;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Media.Control
{
    using Session = GlobalSystemMediaTransportControlsSession;
    using Status = GlobalSystemMediaTransportControlsSessionPlaybackStatus;

    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class CurrentSessionChangedEventArgs;
    public sealed class SessionsChangedEventArgs;
    public sealed class MediaPropertiesChangedEventArgs;
    public sealed class PlaybackInfoChangedEventArgs;
    public sealed class TimelinePropertiesChangedEventArgs;

    public sealed record GlobalSystemMediaTransportControlsSessionMediaProperties(string? Title, string? Artist, string? AlbumTitle);
    /// <summary>
    /// Windows reports many more control flags than these three.
    /// </summary>
    public sealed record GlobalSystemMediaTransportControlsSessionPlaybackControls(bool IsPlayEnabled, bool IsPauseEnabled, bool IsPlaybackPositionEnabled);
    public sealed record GlobalSystemMediaTransportControlsSessionPlaybackInfo(Status PlaybackStatus, double? PlaybackRate,
        GlobalSystemMediaTransportControlsSessionPlaybackControls Controls);
    public sealed record GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan StartTime, TimeSpan EndTime,
        TimeSpan Position, DateTimeOffset LastUpdatedTime);

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private readonly FileSystemWatcher? watcher;
        private Session? current = Session.Read();

        private GlobalSystemMediaTransportControlsSessionManager()
        {
            if (!Directory.Exists(Desktop.Folder)) return;
            watcher = new FileSystemWatcher(Desktop.Folder, "media.json");
            FileSystemEventHandler changed = (_, _) =>
            {
                current = Session.Read();
                CurrentSessionChanged?.Invoke(this, new CurrentSessionChangedEventArgs());
            };
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.Deleted += changed;
            watcher.Renamed += (sender, e) => changed(sender, e);
            watcher.EnableRaisingEvents = true;
        }

        public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, CurrentSessionChangedEventArgs>? CurrentSessionChanged;
        // There is one player at most, so the list of sessions changes only with the current one.
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, SessionsChangedEventArgs>? SessionsChanged { add { } remove { } }

        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());

        public Session? GetCurrentSession() => current;
    }

    public sealed class GlobalSystemMediaTransportControlsSession(JsonNode player)
    {
        private readonly object gate = new();
        private Status status = Enum.Parse<Status>((string?)player["status"] ?? nameof(Status.Stopped), ignoreCase: true);
        private TimeSpan position = Time(player, "position");
        private DateTimeOffset updated = DateTimeOffset.Now;

        /// <summary>The player that media.json describes now, or null when there is none.</summary>
        internal static Session? Read()
        {
            try { return Desktop.Read("media.json") is { } json ? new Session(JsonNode.Parse(json)!) : null; }
            catch (JsonException) { return null; } // caught halfway through being written
        }

        public string SourceAppUserModelId => (string?)player["app"] ?? "";

        // The title, artist and album of a player never change; a new media.json is a new session.
        public event TypedEventHandler<Session, MediaPropertiesChangedEventArgs>? MediaPropertiesChanged { add { } remove { } }
        public event TypedEventHandler<Session, PlaybackInfoChangedEventArgs>? PlaybackInfoChanged;
        public event TypedEventHandler<Session, TimelinePropertiesChangedEventArgs>? TimelinePropertiesChanged;

        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() =>
            Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties(
                (string?)player["title"], (string?)player["artist"], (string?)player["album"]));

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            lock (gate) return new(status, (double?)player["rate"], new(Can("canPlay"), Can("canPause"), Can("canSeek")));
        }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            lock (gate) return new(Time(player, "start"), Time(player, "end"), position, updated);
        }

        public Task<bool> TryPlayAsync() => Change("canPlay", () => status = Status.Playing, timeline: false);
        public Task<bool> TryPauseAsync() => Change("canPause", () => status = Status.Paused, timeline: false);
        public Task<bool> TryTogglePlayPauseAsync() => status == Status.Playing ? TryPauseAsync() : TryPlayAsync();
        public Task<bool> TryChangePlaybackPositionAsync(long ticks) =>
            Change("canSeek", () => position = TimeSpan.FromTicks(ticks), timeline: true);

        private static TimeSpan Time(JsonNode player, string name) => TimeSpan.FromSeconds((double?)player[name] ?? 0);
        private bool Can(string flag) => (bool?)player[flag] ?? true;

        /// <summary>The timeline is first brought to where the player has got to, then changed.</summary>
        private Task<bool> Change(string flag, Action change, bool timeline)
        {
            if (!Can(flag)) return Task.FromResult(false);
            lock (gate)
            {
                var now = DateTimeOffset.Now;
                if (status == Status.Playing) position += (now - updated) * ((double?)player["rate"] ?? 1);
                updated = now;
                change();
            }
            if (timeline) TimelinePropertiesChanged?.Invoke(this, new TimelinePropertiesChangedEventArgs());
            else PlaybackInfoChanged?.Invoke(this, new PlaybackInfoChangedEventArgs());
            return Task.FromResult(true);
        }
    }
}
