using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObneTix.MachineId;

/// <summary>A stable id for this machine: a SHA-256 hash of its parts.</summary>
public static class MachineFingerprint
{
    public static string Compute(WindowsMachineIdSource source)
        => Compute(source.MachineGuid, source.ProductId, "v1");

    public static string Compute(string machineGuid, string productId, string version)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(machineGuid + "|" + productId + "|" + version));
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}

/// <summary>This Windows machine's ids from the registry; reading one that is absent throws.</summary>
public sealed class WindowsMachineIdSource
{
    public string MachineGuid => Read(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");

    public string ProductId => Read(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId");

    private static string Read(string key, string name)
    {
        using var k = Registry.LocalMachine.OpenSubKey(key);
        return k?.GetValue(name) as string
            ?? throw new InvalidOperationException("machine id " + name + " unreadable");
    }
}
