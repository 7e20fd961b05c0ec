/*
 * Times one folder sync turn. The constructor starts an overall stopwatch, and each Measure call
 * returns a disposable scope that adds its elapsed seconds under a name. Dispose then writes a
 * summary JSON snapshot and appends the same sample to a JSON-lines history. Callers set Bytes and
 * StateRows before disposing.
 */
using System.Diagnostics;
using System.Text.Json;

namespace DesktopMail.Core;

internal sealed class EasSyncTiming : IDisposable
{
    private readonly string _path;
    private readonly Stopwatch _elapsed;
    private readonly Dictionary<string, double> _seconds;

    public long Bytes { get; set; }
    public long StateRows { get; set; }

    public EasSyncTiming(string path)
    {
        _path = path;
        _elapsed = Stopwatch.StartNew();
        _seconds = new();
    }

    public IDisposable Measure(string name) => new Measurement(this, name);

    public void Dispose()
    {
        // Any I/O or serialization failure is swallowed, so Dispose never throws.
        try
        {
            // Only the names "Server" and "ArchiveAndIndex" feed the summary; other measured names
            // are accumulated but not written.
            double request = _seconds.GetValueOrDefault("Server");
            double archive = _seconds.GetValueOrDefault("ArchiveAndIndex");
            // The local remainder is clamped at zero, so overlapping measurements whose sum
            // exceeds the total never yield a negative value.
            var sample = new
            {
                Kind = "Last folder sync turn (may be partial or interrupted)",
                At = DateTimeOffset.UtcNow,
                TotalSeconds = _elapsed.Elapsed.TotalSeconds,
                ServerSeconds = request,
                ArchiveSeconds = archive,
                LocalOrderingAndStateSeconds = Math.Max(0, _elapsed.Elapsed.TotalSeconds - request - archive),
                Bytes,
                StateRows
            };
            // Writing to .tmp and then moving it over the target means readers see either the old
            // snapshot or the complete new one.
            File.WriteAllText(_path + ".tmp",
                JsonSerializer.Serialize(sample, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(_path + ".tmp", _path, overwrite: true);
            // The history path is the snapshot path plus "l" (timing.json becomes timing.jsonl);
            // past 1 MiB it is rotated to .previous, replacing any older rotation.
            string history = _path + "l";
            if (File.Exists(history) && new FileInfo(history).Length > 1024 * 1024)
                File.Move(history, history + ".previous", overwrite: true);
            File.AppendAllText(history, JsonSerializer.Serialize(sample) + Environment.NewLine);
        }
        catch { }
    }

    private sealed class Measurement : IDisposable
    {
        private readonly EasSyncTiming _owner;
        private readonly string _name;
        private readonly Stopwatch _watch;
        public Measurement(EasSyncTiming owner, string name)
        {
            _owner = owner; _name = name; _watch = Stopwatch.StartNew();
        }
        /// <summary>
        /// Repeated scopes with the same name add up, e.g. two 1.5 s measurements of "Server"
        /// record 3.0.
        /// </summary>
        public void Dispose() => _owner._seconds[_name] = _owner._seconds.GetValueOrDefault(_name) + _watch.Elapsed.TotalSeconds;
    }
}
