/*
 * Produces a stable MAC-style identifier string for the machine. GetOnlineMacAddress first reads a
 * value persisted in a per-platform config file. Failing that, it uses the first live, non-virtual
 * Ethernet or Wi-Fi adapter. Failing that, it makes a random locally administered address and
 * tries to save it so later runs reuse it. Each step catches its own exceptions, and nested
 * fallbacks mean a string is always returned. The adapter list is cached in a public static
 * property that the HardWareHelper wrapper shares.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace GalvaRia.Util
{
    public static class HardwareHelper
    {
        /// <summary>
        /// Folder name inserted into each per-platform path built by GetAuthConfigDirectory.
        /// </summary>
        private const string AppFolderName = "GalvaRia";
        /// <summary>
        /// Holds one address as plain text; it is read back trimmed and uppercased.
        /// </summary>
        private const string PersistentMacAddressFileName = "persistent-mac.txt";
        /// <summary>
        /// Returned only when both the persisted lookup and random generation threw; it is never
        /// written to disk.
        /// </summary>
        private const string EmergencyFallbackMacAddress = "02-00-00-00-00-01";

        /// <summary>
        /// Matched as substrings of the lowercased adapter description, so entries must stay
        /// lowercase; e.g. "Hyper-V Virtual Ethernet Adapter" contains both "hyper-v" and
        /// "virtual".
        /// </summary>
        private static readonly string[] VirtualAdapterKeywords =
        {
            "virtual",
            "vmware",
            "vbox",
            "virtualbox",
            "tap-windows",
            "vpn",
            "bluetooth",
            "loopback",
            "hyper-v",
            "isatap"
        };

        /// <summary>
        /// Compared with StartsWith against the dash-separated form from FormatMacAddress, so
        /// entries must use dashes; letter case is ignored.
        /// </summary>
        private static readonly string[] VirtualMacAddressPrefixes =
        {
            "00-50-56",
            "00-0C-29",
            "00-1C-42",
            "08-00-27",
            "00-05-69",
            "00-03-FF"
        };

        /// <summary>
        /// 当前网络接口缓存，可通过 HardwareHelper.CurrentNetworkInterfaces 访问。
        /// </summary>
        public static NetworkInterface[] CurrentNetworkInterfaces { get; set; }

        /// <summary>
        /// A non-blank value replaces the computed location for code in this assembly; null or
        /// whitespace falls back to the platform path.
        /// </summary>
        internal static string PersistentMacAddressFilePathOverride { get; set; }

        /// <summary>
        /// Never throws. A failure anywhere in the persisted/physical lookup drops to a fresh
        /// random address, and a failure there returns the fixed fallback.
        /// </summary>
        public static string GetOnlineMacAddress()
        {
            try
            {
                return GetOrGeneratePersistentMacAddress();
            }
            catch (Exception)
            {
                try
                {
                    // This random address is not persisted, so each call that lands here can
                    // return a different value.
                    return GenerateSimulatedMacAddress();
                }
                catch (Exception)
                {
                    return EmergencyFallbackMacAddress;
                }
            }
        }

        /// <summary>
        /// A saved value wins over current hardware, so once a random address is stored it keeps
        /// being returned even if a physical adapter appears later. A physical address found here
        /// is returned without being saved, so it is looked up again on each call.
        /// </summary>
        private static string GetOrGeneratePersistentMacAddress()
        {
            var persistentMacAddressFilePath = GetPersistentMacAddressFilePath();
            if (TryReadPersistentMacAddress(persistentMacAddressFilePath, out var persistentMacAddress))
            {
                return persistentMacAddress;
            }

            var activePhysicalMacAddress = FindActivePhysicalMacAddress();
            if (!string.IsNullOrEmpty(activePhysicalMacAddress))
            {
                return activePhysicalMacAddress;
            }

            var simulatedMacAddress = GenerateSimulatedMacAddress();
            // Saving is best effort; if the write fails the same value is still returned, but the
            // next call generates a new one.
            TrySavePersistentMacAddress(persistentMacAddressFilePath, simulatedMacAddress);
            return simulatedMacAddress;
        }

        /// <summary>
        /// Returns false for a missing file, a read error or text failing IsValidMacAddress, which
        /// sends the caller on to hardware detection.
        /// </summary>
        private static bool TryReadPersistentMacAddress(string persistentMacAddressFilePath, out string macAddress)
        {
            macAddress = string.Empty;

            try
            {
                if (!File.Exists(persistentMacAddressFilePath))
                {
                    return false;
                }

                // Trim drops a trailing newline or spaces before validation.
                var persistedMacAddress = File.ReadAllText(persistentMacAddressFilePath).Trim();
                if (!IsValidMacAddress(persistedMacAddress))
                {
                    return false;
                }

                // Only letter case is normalized; a colon-separated stored value keeps its colons
                // and so differs in form from FormatMacAddress output.
                macAddress = persistedMacAddress.ToUpperInvariant();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void TrySavePersistentMacAddress(string persistentMacAddressFilePath, string macAddress)
        {
            try
            {
                var configDirectory = Path.GetDirectoryName(persistentMacAddressFilePath);
                // A bare file name has an empty directory part, so no folder is created and the
                // write goes relative to the working directory.
                if (!string.IsNullOrEmpty(configDirectory))
                {
                    Directory.CreateDirectory(configDirectory);
                }

                File.WriteAllText(persistentMacAddressFilePath, macAddress);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns an empty string instead of throwing, so the caller moves on to generation.
        /// </summary>
        private static string FindActivePhysicalMacAddress()
        {
            try
            {
                // Filled only when null: a list assigned by a caller, or one cached by an earlier
                // call, is used as is; setting the property to null forces a fresh query.
                if (CurrentNetworkInterfaces == null)
                {
                    CurrentNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                }

                // Ordering puts Ethernet before Wi-Fi (true sorts above false when descending),
                // then higher Speed first, e.g. 1 Gb/s Ethernet, then 100 Mb/s Ethernet, then
                // Wi-Fi.
                var activePhysicalNetworkInterface = CurrentNetworkInterfaces
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                    .Where(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                                  nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    .Where(nic => !IsVirtual(nic))
                    .OrderByDescending(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    .ThenByDescending(GetNetworkSpeed);

                // The query is lazy, so IsVirtual and GetNetworkSpeed run during this loop; the
                // first adapter with a usable address wins.
                foreach (var networkInterface in activePhysicalNetworkInterface)
                {
                    var physicalAddress = TryGetPhysicalAddress(networkInterface);
                    if (physicalAddress != null && IsValidPhysicalAddress(physicalAddress))
                    {
                        return FormatMacAddress(physicalAddress);
                    }
                }

                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// If reading Speed throws, 0 is used, so that adapter sorts last within its type instead
        /// of aborting enumeration.
        /// </summary>
        private static long GetNetworkSpeed(NetworkInterface networkInterface)
        {
            try
            {
                return networkInterface.Speed;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static PhysicalAddress TryGetPhysicalAddress(NetworkInterface networkInterface)
        {
            try
            {
                return networkInterface.GetPhysicalAddress();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// An adapter without a readable, non-zero address counts as virtual before the description
        /// and prefix checks run.
        /// </summary>
        private static bool IsVirtual(NetworkInterface networkInterface)
        {
            var interfaceDescription = (networkInterface.Description ?? string.Empty).ToLowerInvariant();
            var physicalAddress = TryGetPhysicalAddress(networkInterface);
            if (physicalAddress == null || !IsValidPhysicalAddress(physicalAddress))
            {
                return true;
            }

            var macAddress = FormatMacAddress(physicalAddress);
            // An address starting with a listed prefix such as "08-00-27" is treated as virtual
            // even when its description matches no keyword.
            return VirtualAdapterKeywords.Any(interfaceDescription.Contains) ||
                   VirtualMacAddressPrefixes.Any(prefix => macAddress.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsValidPhysicalAddress(PhysicalAddress physicalAddress)
        {
            var addressBytes = physicalAddress.GetAddressBytes();
            // Rejects an empty byte array and an all-zero address.
            return addressBytes.Length > 0 && addressBytes.Any(addressByte => addressByte != 0);
        }

        private static string FormatMacAddress(PhysicalAddress physicalAddress)
        {
            // Two uppercase hex digits per byte joined by dashes; bytes {0x0A, 0xFF, 0x01} give
            // "0A-FF-01". Length follows the byte count.
            return string.Join("-", physicalAddress.GetAddressBytes().Select(addressByte => addressByte.ToString("X2")));
        }

        private static string GenerateSimulatedMacAddress()
        {
            var addressBytes = new byte[6];
            RandomNumberGenerator.Fill(addressBytes);

            // Locally administered unicast MAC address.
            addressBytes[0] = (byte)((addressBytes[0] & 0xFE) | 0x02);

            // The adjustment above turns a random first byte 0x35 into (0x35 & 0xFE) | 0x02 =
            // 0x36: bit 0 cleared, bit 1 set. Output uses the same dash format as
            // FormatMacAddress.
            return string.Join("-", addressBytes.Select(addressByte => addressByte.ToString("X2")));
        }

        private static bool IsValidMacAddress(string macAddress)
        {
            // Accepts six two-digit hex groups separated by ':' or '-' in any mix and either case;
            // separator-less text fails.
            return !string.IsNullOrWhiteSpace(macAddress) &&
                   Regex.IsMatch(macAddress, "^([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})$");
        }

        private static string GetPersistentMacAddressFilePath()
        {
            if (!string.IsNullOrWhiteSpace(PersistentMacAddressFilePathOverride))
            {
                return PersistentMacAddressFilePathOverride;
            }

            return Path.Combine(GetAuthConfigDirectory(), PersistentMacAddressFileName);
        }

        /// <summary>
        /// On Windows the folder sits beside the application binaries, so the value is per install;
        /// elsewhere it is per user, with Linux using XDG_CONFIG_HOME when set and ~/.config
        /// otherwise.
        /// </summary>
        private static string GetAuthConfigDirectory()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library",
                    "Application Support",
                    AppFolderName,
                    "config",
                    "auth");
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(AppContext.BaseDirectory, "config", "auth");
            }

            var xdgConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (!string.IsNullOrWhiteSpace(xdgConfigHome))
            {
                return Path.Combine(xdgConfigHome, AppFolderName, "config", "auth");
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".config",
                AppFolderName,
                "config",
                "auth");
        }
    }

    /// <summary>
    /// 兼容旧项目里的 HardWareHelper.GetOnlineMacAddress() 调用。
    /// 旧工具类仍在引用上述帮助类，补一个 thin wrapper 以免中断现有代码。
    /// </summary>
    public static class HardWareHelper
    {
        /// <summary>
        /// Forwards to HardwareHelper, so both class names share one cached adapter list.
        /// </summary>
        public static NetworkInterface[] CurrentNetworkInterfaces
        {
            get => HardwareHelper.CurrentNetworkInterfaces;
            set => HardwareHelper.CurrentNetworkInterfaces = value;
        }

        public static string GetOnlineMacAddress()
        {
            return HardwareHelper.GetOnlineMacAddress();
        }
    }
}
