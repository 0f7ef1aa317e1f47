/*
 * Returns a per-machine key kept in LocalApplicationData/JalteTix/<subFolder>/machine.key. The
 * stored file wins when it holds 1–128 characters after trimming. Otherwise, on Windows, the key
 * is a SHA-256 of the registry MachineGuid as 64 lowercase hex characters, and elsewhere or on
 * failure it is a random 32-character GUID. The new key is then written back. Read and write
 * errors are swallowed, so a random key that cannot be saved changes on the next call.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace JalteTix.AgentCore;

/// <summary>
/// Makine başına kararlı kimlik: önce %LocalAppData% altındaki machine.key okunur; yoksa makine GUID (HKLM) türetilmiş anahtar —
/// dosya silinse de aynı cihazda aynı key üretilebilir; üretilen anahtar disk’e machine.key olarak yazılır. Windows dışı: rastgele token.
/// </summary>
public static class MachineIdentity
{
    private const int MaxKeyLength = 128;

    public static string GetOrCreateStableKey(string subFolder)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteTix", subFolder);
        // Unlike the read and the write, this step is not guarded, so an exception here reaches
        // the caller.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "machine.key");
        try
        {
            if (File.Exists(path))
            {
                var t = File.ReadAllText(path).Trim();
                // A longer or empty file is ignored and overwritten by the newly produced key.
                if (t.Length > 0 && t.Length <= MaxKeyLength)
                    return t;
            }
        }
        catch
        {
        }

        var fromHw = TryCreateHardwareDerivedKey(subFolder);
        var key = fromHw ?? Guid.NewGuid().ToString("N");

        try
        {
            File.WriteAllText(path, key);
        }
        catch
        {
        }

        return key;
    }

    /// <summary>MachineGuid + alt klasör adından SHA-256 ile türetilen anahtar.</summary>
    private static string? TryCreateHardwareDerivedKey(string subFolder)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: false);
            // A missing, non-string or blank MachineGuid returns null, which selects the random
            // GUID.
            if (key?.GetValue("MachineGuid") is not string machineGuid || string.IsNullOrWhiteSpace(machineGuid))
                return null;
            return DeriveStableKey(machineGuid.Trim(), subFolder);
        }
        catch
        {
            return null;
        }
    }

    private static string DeriveStableKey(string machineGuid, string subFolder)
    {
        using var sha = SHA256.Create();
        // Including subFolder gives each subfolder on the same machine a different key.
        var payload = Encoding.UTF8.GetBytes("JalteTix:v1|" + machineGuid + "|" + subFolder);
        return ToLowerHex(sha.ComputeHash(payload));
    }

    private static string ToLowerHex(byte[] bytes)
    {
        var chars = new char[bytes.Length * 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            // For example, byte 0xAB yields 0xA → 'a' and 0xB → 'b', giving "ab".
            chars[i * 2] = NibbleToHex(b >> 4);
            chars[i * 2 + 1] = NibbleToHex(b & 0xF);
        }

        return new string(chars);
    }

    /// <summary>
    /// Values 0–9 map to '0'–'9' and 10–15 map to 'a'–'f'.
    /// </summary>
    private static char NibbleToHex(int n) =>
        (char)(n < 10 ? '0' + n : 'a' + (n - 10));
}
