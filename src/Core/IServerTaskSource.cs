namespace DesktopMail.Core;

/// <summary>
/// Two-way sync source for external server-backed tasks. Tasks whose
/// <see cref="OrganizerItem.RemoteId"/> was handed out by this adapter round-trip to
/// its remote system.
/// </summary>
public interface IServerTaskSource
{
    /// <summary>True when new tasks can be created in this source.</summary>
    bool CanCreate { get; }

    /// <summary>True when this source is pull-only (no create/edit).</summary>
    bool ReadOnly { get; }

    /// <summary>Task-source label for the shell task inspector dropdown.</summary>
    string Label { get; }

    /// <summary>Snapshot of currently-mirrored tasks.</summary>
    System.Collections.Generic.IReadOnlyList<OrganizerItem> List();

    /// <summary>Create or update a task.</summary>
    System.Threading.Tasks.Task SaveAsync(OrganizerItem item, System.Threading.CancellationToken ct);

    /// <summary>Delete a task.</summary>
    System.Threading.Tasks.Task DeleteAsync(OrganizerItem item, System.Threading.CancellationToken ct);

    /// <summary>
    /// Refreshes the source. Status messages are reported through
    /// <paramref name="progress"/> so the UI can show them.
    /// </summary>
    System.Threading.Tasks.Task SyncAsync(
        System.IProgress<string>? progress,
        System.Threading.CancellationToken ct);
}
