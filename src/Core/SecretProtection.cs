/*
 * Wraps Windows DPAPI in CurrentUser scope: only the same Windows user account can unprotect the
 * data, and it must pass the same entropy that Protect received.
 */
#nullable enable
#pragma warning disable CA1416
using System.Security.Cryptography;

namespace DesktopMail.Core;

public static class SecretProtection
{
    public static byte[] Protect(byte[] plain, byte[]? entropy = null) => ProtectCore(plain, entropy);
    public static byte[] Unprotect(byte[] data, byte[]? entropy = null) => UnprotectCore(data, entropy);
    private static byte[] ProtectCore(byte[] plain, byte[]? entropy) => ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
    private static byte[] UnprotectCore(byte[] data, byte[]? entropy) => ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
}
