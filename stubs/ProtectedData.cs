/*
 * Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData), which machines other
 * than Windows lack; the build compiles it only there. The bytes are really protected for the
 * current user by ASP.NET Core's data protection, whose key ring lies in the user's own profile,
 * and the entropy is part of the purpose: data sealed with other entropy, or changed, fails to
 * unprotect with a CryptographicException, as DPAPI's does.
 */
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
}

public static class ProtectedData
{
    private static readonly IDataProtectionProvider Provider = DataProtectionProvider.Create("SybeNix");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy).Unprotect(encryptedData);

    private static IDataProtector Protector(byte[]? entropy) =>
        Provider.CreateProtector("ProtectedData", Convert.ToBase64String(entropy ?? []));
}
