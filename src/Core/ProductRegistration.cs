/*
 * Holds a registration. The trial ends 30 days after registering, and the grace period 7 days
 * later.
 */
using System.Text.Json;
namespace DesktopMail.Core;
public sealed record ProductRegistration(Guid Id,string Name,string Email,DateTimeOffset RegisteredUtc)
{
    public DateTimeOffset TrialEndsUtc => RegisteredUtc.AddDays(30);
    public DateTimeOffset GraceEndsUtc => TrialEndsUtc.AddDays(7);
}
