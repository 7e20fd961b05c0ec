using System.Collections.ObjectModel;

namespace DesktopMail;

/// <summary>The action buttons an <see cref="AiWindow"/> offers under its answer, one per label;
/// the window reports the chosen label on <see cref="AiWindow.Chosen"/>.</summary>
public sealed class AiAction<T>(params T[] labels) : ReadOnlyCollection<T>(labels);
