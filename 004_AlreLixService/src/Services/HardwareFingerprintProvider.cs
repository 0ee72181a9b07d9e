/*
 * Derives hashed machine identifiers on Windows in two forms. GetHardwareComponentsHash reads
 * several registry values, joins them into a labeled string, hashes it with SHA-256 and caches the
 * hex result for the life of the process. GetDevicePassportEvidence queries WMI for a UUID and
 * serial numbers. CreateEvidenceFromRawValues then passes each value through
 * NormalizeHardwareValue, drops placeholders and duplicates, and hashes each remaining value
 * separately with HashAnchorValue under a per-kind prefix. Each read failure is swallowed, so a
 * missing source only leaves its part empty.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using AlreLix.Shared.Models;

namespace AlreLix.Service.Services;

public static class HardwareFingerprintProvider
{
    /// <summary>
    /// Set once under _lock and afterwards only read; null or blank means the hash has not been
    /// computed yet.
    /// </summary>
    private static string? _cachedHardwareHash;
    private static readonly object _lock = new();

    public static string GetHardwareComponentsHash()
    {
        // Lock-free fast path. The check is repeated inside the lock so two threads arriving
        // together compute the hash only once.
        if (!string.IsNullOrWhiteSpace(_cachedHardwareHash))
        {
            return _cachedHardwareHash;
        }

        lock (_lock)
        {
            if (!string.IsNullOrWhiteSpace(_cachedHardwareHash))
            {
                return _cachedHardwareHash;
            }

            // Each source appends "Label:value;" in a fixed order: MachineGuid, HwId, ProductId,
            // Mfr, Prod, Bios. Reordering or relabeling any part changes the resulting hash for
            // every machine.
            var fingerprintBuilder = new System.Text.StringBuilder();

            // Each registry read has its own try, so one unreadable key or value does not discard
            // what the others contributed.
            try
            {
                using var cryptoKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var machineGuid = cryptoKey?.GetValue("MachineGuid")?.ToString();
                if (!string.IsNullOrWhiteSpace(machineGuid))
                {
                    // Trimming and lowercasing keep case or whitespace differences in the stored
                    // value from changing the hash.
                    fingerprintBuilder.Append("MachineGuid:").Append(machineGuid.Trim().ToLowerInvariant()).Append(";");
                }
            }
            catch { }

            try
            {
                using var systemInfoKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SystemInformation");
                var hardwareId = systemInfoKey?.GetValue("ComputerHardwareId")?.ToString();
                if (!string.IsNullOrWhiteSpace(hardwareId))
                {
                    fingerprintBuilder.Append("HwId:").Append(hardwareId.Trim().ToLowerInvariant()).Append(";");
                }
            }
            catch { }

            try
            {
                using var winKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var productId = winKey?.GetValue("ProductId")?.ToString();
                if (!string.IsNullOrWhiteSpace(productId))
                {
                    fingerprintBuilder.Append("ProductId:").Append(productId.Trim().ToLowerInvariant()).Append(";");
                }
            }
            catch { }

            try
            {
                using var biosKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                var mfr = biosKey?.GetValue("SystemManufacturer")?.ToString();
                var prod = biosKey?.GetValue("SystemProductName")?.ToString();
                var bios = biosKey?.GetValue("BIOSVersion")?.ToString();

                if (!string.IsNullOrWhiteSpace(mfr)) fingerprintBuilder.Append("Mfr:").Append(mfr.Trim().ToLowerInvariant()).Append(";");
                if (!string.IsNullOrWhiteSpace(prod)) fingerprintBuilder.Append("Prod:").Append(prod.Trim().ToLowerInvariant()).Append(";");
                if (!string.IsNullOrWhiteSpace(bios)) fingerprintBuilder.Append("Bios:").Append(bios.Trim().ToLowerInvariant()).Append(";");
            }
            catch { }

            // If for some reason registry checks fail completely, fallback to machine name (last resort)
            var rawString = fingerprintBuilder.ToString();
            if (string.IsNullOrWhiteSpace(rawString))
            {
                // Reached only when no registry value was collected. The hash then depends on the
                // machine name alone and changes if the machine is renamed.
                rawString = Environment.MachineName.ToLowerInvariant();
            }

            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rawString));

            // A 32-byte digest becomes 64 lowercase hex characters, and later calls return this
            // same string.
            _cachedHardwareHash = Convert.ToHexString(bytes).ToLowerInvariant();
            return _cachedHardwareHash;
        }
    }

    /// <summary>
    /// Collects raw WMI values and hands them to CreateEvidenceFromRawValues. A query that throws
    /// leaves its values null instead of failing the whole call.
    /// </summary>
    public static DevicePassportEvidenceDto GetDevicePassportEvidence()
    {
        string? rawUuid = null;
        string? rawSysSerial = null;
        string? rawBoardSerial = null;
        string? rawBiosSerial = null;
        string? rawDiskSerial = null;

        // Win32_ComputerSystemProduct: UUID and IdentifyingNumber
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT UUID, IdentifyingNumber FROM Win32_ComputerSystemProduct");
            using var results = searcher.Get();
            foreach (var obj in results)
            {
                // The ??= keeps the first non-null value when WMI returns several instances, so
                // later instances never overwrite it.
                rawUuid ??= obj["UUID"]?.ToString();
                rawSysSerial ??= obj["IdentifyingNumber"]?.ToString();
            }
        }
        catch { }

        // Win32_BaseBoard: SerialNumber
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            using var results = searcher.Get();
            foreach (var obj in results)
            {
                rawBoardSerial ??= obj["SerialNumber"]?.ToString();
            }
        }
        catch { }

        // Win32_BIOS: SerialNumber
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
            using var results = searcher.Get();
            foreach (var obj in results)
            {
                rawBiosSerial ??= obj["SerialNumber"]?.ToString();
            }
        }
        catch { }

        // Win32_DiskDrive: lowest Index wins
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT Index, SerialNumber FROM Win32_DiskDrive");
            using var results = searcher.Get();

            // Same rule as SelectPrimaryDiskSerial: among disks whose serial survives
            // normalization and whose Index parses as an int, the smallest Index wins. For disks
            // (1,"WD-123") and (0,"none"), the result is "wd-123" because index 0's serial
            // normalizes to null.
            int minIndex = int.MaxValue;
            foreach (var obj in results)
            {
                var rawIndex = obj["Index"];
                var sn = obj["SerialNumber"]?.ToString();
                var normalSn = NormalizeHardwareValue(sn);

                if (normalSn != null && rawIndex != null && int.TryParse(rawIndex.ToString(), out int diskIndex))
                {
                    if (diskIndex < minIndex)
                    {
                        minIndex = diskIndex;
                        // Stored already normalized. Normalizing it again in
                        // CreateEvidenceFromRawValues leaves it unchanged.
                        rawDiskSerial = normalSn;
                    }
                }
            }
        }
        catch { }

        return CreateEvidenceFromRawValues(rawUuid, rawSysSerial, rawBoardSerial, rawBiosSerial, rawDiskSerial);
    }

    /// <summary>
    /// Returns null for null input, for an empty sequence, or when no serial survives
    /// normalization. The comparison is strict, so on equal indexes the earlier entry is kept.
    /// </summary>
    public static string? SelectPrimaryDiskSerial(IEnumerable<(int DiskIndex, string? RawSerial)> disks)
    {
        if (disks == null) return null;
        int minIndex = int.MaxValue;
        string? winner = null;

        foreach (var (index, rawSerial) in disks)
        {
            var normalized = NormalizeHardwareValue(rawSerial);
            if (normalized != null && index < minIndex)
            {
                minIndex = index;
                winner = normalized;
            }
        }

        return winner;
    }

    public static DevicePassportEvidenceDto CreateEvidenceFromRawValues(
        string? rawUuid,
        string? rawSysSerial,
        string? rawBoardSerial,
        string? rawBiosSerial,
        string? rawDiskSerial)
    {
        var normUuid = NormalizeHardwareValue(rawUuid);
        var normSysSerial = NormalizeHardwareValue(rawSysSerial);
        var normBoardSerial = NormalizeHardwareValue(rawBoardSerial);
        var normBiosSerial = NormalizeHardwareValue(rawBiosSerial);
        var normDiskSerial = NormalizeHardwareValue(rawDiskSerial);

        // Holds values already hashed, compared case-insensitively. The order of the checks below
        // gives priority UUID, system serial, baseboard, BIOS, disk, so a value shared by two
        // sources is hashed only under the first. For example, if the board and BIOS serials are
        // both "abcd1234", BiosSerialHash stays null.
        var seenNormalizedValues = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        string? systemUuidHash = null;
        string? systemSerialHash = null;
        string? baseboardSerialHash = null;
        string? biosSerialHash = null;
        string? primaryDiskSerialHash = null;

        // Hash each non-empty, non-duplicate anchor with a domain-separated SHA256
        if (!string.IsNullOrWhiteSpace(normUuid))
        {
            systemUuidHash = HashAnchorValue("system-uuid", normUuid);
            seenNormalizedValues.Add(normUuid);
        }

        if (!string.IsNullOrWhiteSpace(normSysSerial) && !seenNormalizedValues.Contains(normSysSerial))
        {
            systemSerialHash = HashAnchorValue("system-serial", normSysSerial);
            seenNormalizedValues.Add(normSysSerial);
        }

        if (!string.IsNullOrWhiteSpace(normBoardSerial) && !seenNormalizedValues.Contains(normBoardSerial))
        {
            baseboardSerialHash = HashAnchorValue("baseboard-serial", normBoardSerial);
            seenNormalizedValues.Add(normBoardSerial);
        }

        if (!string.IsNullOrWhiteSpace(normBiosSerial) && !seenNormalizedValues.Contains(normBiosSerial))
        {
            biosSerialHash = HashAnchorValue("bios-serial", normBiosSerial);
            seenNormalizedValues.Add(normBiosSerial);
        }

        if (!string.IsNullOrWhiteSpace(normDiskSerial) && !seenNormalizedValues.Contains(normDiskSerial))
        {
            primaryDiskSerialHash = HashAnchorValue("primary-disk-serial", normDiskSerial);
            seenNormalizedValues.Add(normDiskSerial);
        }

        // Fields with no usable or no unique value stay null. The fixed version number labels this
        // anchor scheme.
        return new DevicePassportEvidenceDto
        {
            FingerprintVersion = 2,
            SystemUuidHash = systemUuidHash,
            SystemSerialHash = systemSerialHash,
            BaseboardSerialHash = baseboardSerialHash,
            BiosSerialHash = biosSerialHash,
            PrimaryDiskSerialHash = primaryDiskSerialHash
        };
    }

    /// <summary>
    /// Returns the trimmed, lowercase value with braces removed, or null for blank input, for
    /// results shorter than 4 characters, for known placeholder strings, and for values made only
    /// of zeros or only of 'f' (dashes and spaces ignored). For example, "{ABCD-1234}" becomes
    /// "abcd-1234" and "0000-0000" becomes null.
    /// </summary>
    public static string? NormalizeHardwareValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var normalized = value.Trim().ToLowerInvariant().Replace("{", "").Replace("}", "");

        // Length is checked after braces are removed, so "{ab}" becomes "ab" and is rejected.
        if (normalized.Length < 4) return null;

        // The value is already lowercase here, so the casing of these markers does not matter for
        // the lookup.
        var emptyMarkers = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "none", "unknown", "default string",
            "to be filled by o.e.m.", "to be filled by oem",
            "system serial number", "base board serial number",
            "not specified", "not available"
        };

        if (emptyMarkers.Contains(normalized)) return null;

        bool isAllZero = true;
        bool isAllFF = true;

        // A value made only of dashes and spaces, such as "----", keeps both flags true and is
        // rejected too.
        foreach (char c in normalized)
        {
            if (c != '0' && c != '-' && c != ' ') isAllZero = false;
            if (c != 'f' && c != '-' && c != ' ') isAllFF = false;
        }

        if (isAllZero || isAllFF) return null;

        return normalized;
    }

    /// <summary>
    /// Returns the lowercase 64-character hex SHA-256 of the prefixed string. Callers pass a value
    /// that NormalizeHardwareValue has already produced.
    /// </summary>
    public static string HashAnchorValue(string kind, string normalizedRawValue)
    {
        // The kind label makes the same serial hash differently per anchor, for example
        // "alrelix-passport:v1:bios-serial:abcd1234". Changing this prefix changes every
        // stored anchor hash.
        var domainSeparated = $"alrelix-passport:v1:{kind}:{normalizedRawValue}";
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(domainSeparated));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
