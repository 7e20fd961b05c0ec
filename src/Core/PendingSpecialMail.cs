/*
 * Immutable record for one queued mail transfer from a source folder to a target, with copy flag
 * and state.
 */
namespace DesktopMail.Core;
public sealed record PendingSpecialMail(
    string Id,
    string SourceFolder,
    string SourceValidity,
    uint SourceUid,
    string SourceFile,
    string Target,
    string LocalFolder,
    uint LocalUid,
    bool Copy,
    string State);
