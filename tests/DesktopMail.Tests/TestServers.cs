using DesktopMail.Core;
using HarmonyLib;
using Xunit;

namespace DesktopMail.Tests;

/// <summary>
/// Saved passwords are DPAPI-protected, and DPAPI exists only on Windows: once applied, for the rest
/// of the test run, SecretProtection keeps a secret as its plain bytes. It is patched once, because
/// tests run in parallel and patching the same methods from several tests at once loses patches.
/// </summary>
static class PlainSecrets
{
    static bool PassThrough(byte[] __0, ref byte[] __result) { __result = (byte[])__0.Clone(); return false; }

    static readonly Lazy<Harmony> Patched = new(() =>
    {
        var harmony = new Harmony("DesktopMail.Tests.PlainSecrets");
        var plain = new HarmonyMethod(typeof(PlainSecrets).GetMethod(nameof(PassThrough), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
        harmony.Patch(typeof(SecretProtection).GetMethod(nameof(SecretProtection.Protect)), prefix: plain);
        harmony.Patch(typeof(SecretProtection).GetMethod(nameof(SecretProtection.Unprotect)), prefix: plain);
        return harmony;
    });

    public static void Apply() => _ = Patched.Value;
}

/// <summary>The loopback Dovecot server that .ci/run starts (.ci/dovecot-test).</summary>
static class Dovecot
{
    public const string Host = "localhost", User = "dmtest", Password = "dmtest-pass";

    public static int Port()
    {
        if (!int.TryParse(Environment.GetEnvironmentVariable("DESKTOPMAIL_IMAP_PORT"), out var port))
            Assert.Fail("DESKTOPMAIL_IMAP_PORT is not set: .ci/run starts the loopback Dovecot server (.ci/dovecot-test) and sets it.");
        return port;
    }
}
