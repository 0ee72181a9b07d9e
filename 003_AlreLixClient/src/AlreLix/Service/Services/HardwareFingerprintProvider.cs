/*
 * Builds two kinds of hashed machine identifiers on Windows: one cached hash made from registry
 * values, and a set of separate hashes, one per component, made from WMI queries.
 * GetHardwareComponentsHash joins labelled, lowercased registry values and caches the SHA-256 hex
 * of the result in a static field. GetDevicePassportEvidence gathers product UUID, system, board,
 * BIOS and disk serials, then passes them to CreateEvidenceFromRawValues. That method cleans each
 * value with NormalizeHardwareValue, drops repeats and hashes the rest through HashAnchorValue.
 * Read failures are swallowed, so missing data shows up as absent parts or null hashes rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

using System.Management;
using AlreLix.Shared.Models;

namespace AlreLix.Service.Services
{
    public static class HardwareFingerprintProvider
    {
        /// <summary>
        /// Stays null until the first call finishes and is never cleared here, so registry changes
        /// made after that call do not affect the returned hash.
        /// </summary>
        private static string? _cachedHardwareHash;
        /// <summary>
        /// Guards the one-time computation so concurrent first callers do not each build and assign
        /// the hash.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// 采集并聚合多项硬件特征，生成底层的硬件哈希指纹
        /// </summary>
        public static string GetHardwareComponentsHash()
        {
            // Lock-free fast path; the check is repeated inside the lock because another thread
            // may have filled the cache while this one waited.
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

                var sb = new StringBuilder();

                // Each source has its own try, so a missing key or denied access drops only that
                // source's part and the rest still contribute.
                try
                {
                    // 1. 读取 Windows 安装唯一标识 MachineGuid
                    using var cryptoKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    var machineGuid = cryptoKey?.GetValue("MachineGuid")?.ToString();
                    if (!string.IsNullOrWhiteSpace(machineGuid))
                    {
                        // The label keeps equal values from different sources apart in the joined
                        // string, and trimming plus lowercasing stop case or spacing from changing
                        // the hash. For example, " ABC-1 " becomes "MachineGuid:abc-1;".
                        sb.Append("MachineGuid:").Append(machineGuid.Trim().ToLowerInvariant()).Append(";");
                    }
                }
                catch { }

                try
                {
                    // 2. 读取系统信息标识
                    using var sysInfoKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SystemInformation");
                    var hwId = sysInfoKey?.GetValue("ComputerHardwareId")?.ToString();
                    if (!string.IsNullOrWhiteSpace(hwId))
                    {
                        sb.Append("HwId:").Append(hwId.Trim().ToLowerInvariant()).Append(";");
                    }
                }
                catch { }

                try
                {
                    // 3. 读取产品唯一ID
                    using var productKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    var productId = productKey?.GetValue("ProductId")?.ToString();
                    if (!string.IsNullOrWhiteSpace(productId))
                    {
                        sb.Append("ProductId:").Append(productId.Trim().ToLowerInvariant()).Append(";");
                    }
                }
                catch { }

                try
                {
                    // 4. 读取硬件制造商、系统型号代号以及BIOS版本信息
                    using var biosKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                    var sysManufacturer = biosKey?.GetValue("SystemManufacturer")?.ToString();
                    var sysProduct = biosKey?.GetValue("SystemProductName")?.ToString();
                    var biosVersion = biosKey?.GetValue("BIOSVersion")?.ToString();

                    if (!string.IsNullOrWhiteSpace(sysManufacturer))
                        sb.Append("Mfr:").Append(sysManufacturer.Trim().ToLowerInvariant()).Append(";");
                    
                    if (!string.IsNullOrWhiteSpace(sysProduct))
                        sb.Append("Prod:").Append(sysProduct.Trim().ToLowerInvariant()).Append(";");

                    if (!string.IsNullOrWhiteSpace(biosVersion))
                        sb.Append("Bios:").Append(biosVersion.Trim().ToLowerInvariant()).Append(";");
                }
                catch { }

                // Parts always appear in the order MachineGuid, HwId, ProductId, Mfr, Prod, Bios,
                // and absent ones are skipped. Losing or gaining any single source therefore
                // yields a different hash.
                var rawFingerprint = sb.ToString();
                if (string.IsNullOrWhiteSpace(rawFingerprint))
                {
                    // 如果所有硬件注册表都读不到，回退到机器名
                    rawFingerprint = Environment.MachineName.ToLowerInvariant();
                }

                // 对采集到的原始拼接字符串做 SHA-256，各设备原始值不出端
                using var sha256 = SHA256.Create();
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawFingerprint));
                // SHA-256 gives 32 bytes, so the cached value is 64 lowercase hex characters.
                _cachedHardwareHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
                return _cachedHardwareHash;
            }
        }

        public static DevicePassportEvidenceDto GetDevicePassportEvidence()
        {
            // Across rows returned by WMI, the first non-null UUID and the first non-null serial
            // are kept, and later rows cannot overwrite them.
            string? rawUuid = null;
            string? rawSysSerial = null;
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT UUID, IdentifyingNumber FROM Win32_ComputerSystemProduct");
                using var results = searcher.Get();
                foreach (ManagementObject result in results)
                {
                    if (rawUuid == null) rawUuid = result["UUID"]?.ToString();
                    if (rawSysSerial == null) rawSysSerial = result["IdentifyingNumber"]?.ToString();
                }
            }
            catch { }

            string? rawBoardSerial = null;
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                using var results = searcher.Get();
                foreach (ManagementObject result in results)
                {
                    if (rawBoardSerial == null) rawBoardSerial = result["SerialNumber"]?.ToString();
                }
            }
            catch { }

            string? rawBiosSerial = null;
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
                using var results = searcher.Get();
                foreach (ManagementObject result in results)
                {
                    if (rawBiosSerial == null) rawBiosSerial = result["SerialNumber"]?.ToString();
                }
            }
            catch { }

            string? rawPrimaryDiskSerial = null;
            try
            {
                // The primary disk is the one with the lowest Index among disks whose serial
                // passes normalization. For example, Index 0 with a blank serial and Index 1 with
                // "WD123456" selects "wd123456".
                using var searcher = new ManagementObjectSearcher("SELECT Index, SerialNumber FROM Win32_DiskDrive");
                using var results = searcher.Get();
                int minIndex = int.MaxValue;
                foreach (ManagementObject result in results)
                {
                    var index = result["Index"];
                    var serial = NormalizeHardwareValue(result["SerialNumber"]?.ToString());
                    // Index is parsed from its string form, so a missing or non-numeric Index
                    // skips that disk. The strict less-than keeps the first disk seen when indexes
                    // tie.
                    if (serial != null && index != null && int.TryParse(index.ToString(), out var idxInt) && idxInt < minIndex)
                    {
                        minIndex = idxInt;
                        rawPrimaryDiskSerial = serial;
                    }
                }
            }
            catch { }

            // The disk serial is already normalized, and normalizing again in
            // CreateEvidenceFromRawValues leaves it unchanged.
            return CreateEvidenceFromRawValues(rawUuid, rawSysSerial, rawBoardSerial, rawBiosSerial, rawPrimaryDiskSerial);
        }

        /// <summary>
        /// Applies the same lowest-index rule to caller-supplied pairs. It returns null for null
        /// input, for an empty sequence, or when no serial survives normalization.
        /// </summary>
        public static string? SelectPrimaryDiskSerial(IEnumerable<(int index, string? serial)> disks)
        {
            if (disks == null)
            {
                return null;
            }

            int minIndex = int.MaxValue;
            string? selected = null;
            foreach (var disk in disks)
            {
                var normalized = NormalizeHardwareValue(disk.serial);
                if (normalized != null && disk.index < minIndex)
                {
                    minIndex = disk.index;
                    selected = normalized;
                }
            }

            return selected;
        }

        public static DevicePassportEvidenceDto CreateEvidenceFromRawValues(
            string? rawUuid,
            string? rawSysSerial,
            string? rawBoardSerial,
            string? rawBiosSerial,
            string? rawDiskSerial)
        {
            var normUuid = NormalizeHardwareValue(rawUuid);
            var normSys = NormalizeHardwareValue(rawSysSerial);
            var normBoard = NormalizeHardwareValue(rawBoardSerial);
            var normBios = NormalizeHardwareValue(rawBiosSerial);
            var normDisk = NormalizeHardwareValue(rawDiskSerial);

            // A value is hashed only under the first kind that holds it, in the order UUID, system
            // serial, board, BIOS, disk. For example, if the board serial equals the system serial
            // "abc12345", SystemSerialHash is set and BaseboardSerialHash stays null.
            var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? uuidHash = null;
            if (!string.IsNullOrWhiteSpace(normUuid))
            {
                uuidHash = HashAnchorValue("system-uuid", normUuid);
                dedup.Add(normUuid);
            }

            string? sysSerialHash = null;
            if (!string.IsNullOrWhiteSpace(normSys) && !dedup.Contains(normSys))
            {
                sysSerialHash = HashAnchorValue("system-serial", normSys);
                dedup.Add(normSys);
            }

            string? boardSerialHash = null;
            if (!string.IsNullOrWhiteSpace(normBoard) && !dedup.Contains(normBoard))
            {
                boardSerialHash = HashAnchorValue("baseboard-serial", normBoard);
                dedup.Add(normBoard);
            }

            string? biosSerialHash = null;
            if (!string.IsNullOrWhiteSpace(normBios) && !dedup.Contains(normBios))
            {
                biosSerialHash = HashAnchorValue("bios-serial", normBios);
                dedup.Add(normBios);
            }

            string? diskSerialHash = null;
            if (!string.IsNullOrWhiteSpace(normDisk) && !dedup.Contains(normDisk))
            {
                diskSerialHash = HashAnchorValue("primary-disk-serial", normDisk);
                dedup.Add(normDisk);
            }

            // Any kind that was missing, rejected or a duplicate is left null in the result.
            return new DevicePassportEvidenceDto
            {
                FingerprintVersion = 2,
                SystemUuidHash = uuidHash,
                SystemSerialHash = sysSerialHash,
                BaseboardSerialHash = boardSerialHash,
                BiosSerialHash = biosSerialHash,
                PrimaryDiskSerialHash = diskSerialHash
            };
        }

        /// <summary>
        /// Returns null for unusable input; otherwise returns the value trimmed, lowercased and
        /// stripped of braces. For example, "{ABCD-12}" becomes "abcd-12".
        /// </summary>
        public static string? NormalizeHardwareValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var n = value.Trim().ToLowerInvariant()
                .Replace("{", "")
                .Replace("}", "");

            // The length is checked after braces are removed, so "{ab}" becomes "ab" and is
            // rejected.
            if (n.Length < 4)
            {
                return null;
            }

            // These are placeholder texts that firmware reports instead of a real serial. The
            // match is on the whole value, which is already lowercased and trimmed.
            var invalidValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "none", "unknown", "default string", "to be filled by o.e.m.", "to be filled by oem",
                "system serial number", "base board serial number", "not specified", "not available"
            };

            if (invalidValues.Contains(n))
            {
                return null;
            }

            // Values made only of zeros, or only of 'f', with dashes and spaces ignored, are
            // rejected, such as "0000-0000" or "ffff ffff". A mix such as "0f0f" clears both flags
            // and passes.
            var allZeros = true;
            var allF = true;
            foreach (var c in n)
            {
                if (c != '0' && c != '-' && c != ' ') allZeros = false;
                if (c != 'f' && c != '-' && c != ' ') allF = false;
            }

            if (allZeros || allF)
            {
                return null;
            }

            return n;
        }

        /// <summary>
        /// The fixed prefix and the kind are hashed along with the value, so one raw value gives
        /// different hashes under different kinds. For example, kind "bios-serial" and value
        /// "abcd1234" hash the string "alrelix-passport:v1:bios-serial:abcd1234". The result is 64
        /// lowercase hex characters.
        /// </summary>
        public static string HashAnchorValue(string kind, string normalizedRawValue)
        {
            var input = $"alrelix-passport:v1:{kind}:{normalizedRawValue}";
            using var sha256 = SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }
}
