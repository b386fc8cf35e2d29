using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Registry;

/// <summary>The app-owned canary key's existence and the exact TransactionCanary value.</summary>
public sealed record RegistryCanarySnapshot(bool KeyExisted, RegistryValueSnapshot Value);

/// <summary>
/// The app-owned transaction canary: HKCU\Software\MoldsTweaksSuite\IntegrationTest, value
/// TransactionCanary, holding the id of the transaction that wrote it.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class RegistryCanaryStore
{
    private const string KeyPath = @"Software\MoldsTweaksSuite\IntegrationTest";
    private const string ValueName = "TransactionCanary";

    public RegistryCanarySnapshot Capture()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
        return key is null
            ? new RegistryCanarySnapshot(false, new RegistryValueSnapshot(false))
            : new RegistryCanarySnapshot(true, ExactRegistryValueStore.Capture(key, ValueName));
    }

    public void WriteCanary(Guid transactionId)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath, writable: true)
            ?? throw new InvalidOperationException("The Registry canary key could not be opened.");
        // The "D" form gives 36 characters with hyphens. VerifyCanary compares the same form
        // ordinally.
        key.SetValue(ValueName, transactionId.ToString("D", CultureInfo.InvariantCulture), RegistryValueKind.String);
        // The value is flushed so the write is persisted before returning.
        key.Flush();
    }

    public bool VerifyCanary(Guid transactionId)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
        // The kind must be String, so the same text stored as another kind does not verify.
        return key is not null &&
            key.GetValueKind(ValueName) == RegistryValueKind.String &&
            string.Equals(key.GetValue(ValueName) as string, transactionId.ToString("D", CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    /// <summary>Puts the value back exactly and removes the key again when it did not exist and is empty.</summary>
    public void Restore(RegistryCanarySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, writable: true))
        {
            if (key is not null)
            {
                ExactRegistryValueStore.Restore(key, ValueName, snapshot.Value);
                key.Flush();
            }
            else if (snapshot.Value.Existed)
            {
                // The key was missing but the value existed in the snapshot, so the key is
                // recreated to hold it.
                using var created = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
                ExactRegistryValueStore.Restore(created, ValueName, snapshot.Value);
            }
        }

        // The key is removed only if the snapshot had no key and the key is now empty, so anything
        // else written under it stays.
        if (!snapshot.KeyExisted)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
            if (key is { ValueCount: 0, SubKeyCount: 0 })
            {
                // The open handle is closed before the key is deleted.
                key.Dispose();
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(KeyPath, throwOnMissingSubKey: false);
            }
        }
    }

    public bool Matches(RegistryCanarySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
        // A present key never matches a snapshot without one, even if the value matches.
        return key is null
            ? !snapshot.KeyExisted && !snapshot.Value.Existed
            : snapshot.KeyExisted && ExactRegistryValueStore.Matches(key, ValueName, snapshot.Value);
    }
}
