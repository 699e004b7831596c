/*
 * Produces a device identifier in MAC-address form. A previously saved address is used first.
 * Otherwise the first up, non-virtual Ethernet or Wi-Fi adapter supplies its real address. When no
 * adapter qualifies, a random locally administered address is generated and written to a file so
 * later calls reuse it. Every helper catches its own errors, and GetOnlineMacAddress falls back to
 * a fresh random value and then a constant, so callers always get a string.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.IO;
using GalvaRia.Util.Paths;
namespace GalvaRia.Util;

  public static partial class HardwareHelper
  {
    const string AppFolderName = "GalvaRia";
    const string PersistentMacAddressFileName = "persistent-mac.txt";
    const string EmergencyFallbackMacAddress = "02-00-00-00-00-01";

    /// <summary>
    /// Matched as substrings of the lowercased description, so every entry must stay lowercase.
    /// </summary>
    static readonly string[] VirtualAdapterKeywords =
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
    /// Compared case-insensitively against the start of the dash-formatted address, so entries must
    /// use dashes.
    /// </summary>
    static readonly string[] VirtualMacAddressPrefixes =
    {
      "00-50-56",
      "00-0C-29",
      "00-1C-42",
      "08-00-27",
      "00-05-69",
      "00-03-FF"
    };

    /// <summary>
    /// Filled by the first scan and reused afterwards. Assigning it, here or through
    /// HardWareHelper, replaces the adapter list, and null forces a fresh enumeration.
    /// </summary>
    public static NetworkInterface[] CurrentNetworkInterfaces { get; set; }

    internal static string PersistentMacAddressFilePathOverride { get; set; }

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
          // A random address from this fallback is not saved, so it differs on each call.
          return GenerateSimulatedMacAddress();
        }
        catch (Exception)
        {
          return EmergencyFallbackMacAddress;
        }
      }
    }

    static string GetOrGeneratePersistentMacAddress()
    {
      string persistentMacAddressFilePath = GetPersistentMacAddressFilePath();
      string macAddress;
      // A stored value wins even when a real adapter exists, which keeps a generated identifier
      // stable.
      if (TryReadPersistentMacAddress(persistentMacAddressFilePath, out macAddress))
      {
        return macAddress;
      }

      string activePhysicalMacAddress = FindActivePhysicalMacAddress();
      if (!string.IsNullOrEmpty(activePhysicalMacAddress))
      {
        return activePhysicalMacAddress;
      }

      string simulatedMacAddress = GenerateSimulatedMacAddress();
      // If saving fails, the value is still returned, but the next call generates a different one.
      TrySavePersistentMacAddress(persistentMacAddressFilePath, simulatedMacAddress);
      return simulatedMacAddress;
    }

    static bool TryReadPersistentMacAddress(string persistentMacAddressFilePath, out string macAddress)
    {
      macAddress = string.Empty;
      try
      {
        if (!File.Exists(persistentMacAddressFilePath))
        {
          return false;
        }

        // Whitespace and newlines are trimmed before the format check; text that fails the check
        // is treated as a missing file.
        string candidate = File.ReadAllText(persistentMacAddressFilePath).Trim();
        if (!IsValidMacAddress(candidate))
        {
          return false;
        }

        // Letters are uppercased but separators are kept, so "aa:bb:cc:dd:ee:ff" comes back as
        // "AA:BB:CC:DD:EE:FF".
        macAddress = candidate.ToUpperInvariant();
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    static void TrySavePersistentMacAddress(string persistentMacAddressFilePath, string macAddress)
    {
      try
      {
        string directoryName = Path.GetDirectoryName(persistentMacAddressFilePath);
        if (!string.IsNullOrEmpty(directoryName))
        {
          Directory.CreateDirectory(directoryName);
        }

        File.WriteAllText(persistentMacAddressFilePath, macAddress);
      }
      catch (Exception)
      {
      }
    }

    static string FindActivePhysicalMacAddress()
    {
      try
      {
        if (CurrentNetworkInterfaces == null)
        {
          CurrentNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
        }

        // Keeps adapters that are up, Ethernet or Wi-Fi, and not virtual. Ethernet sorts before
        // Wi-Fi, faster links come next, and the first usable address wins.
        foreach (NetworkInterface networkInterface in CurrentNetworkInterfaces.Where((NetworkInterface nic) => nic.OperationalStatus == OperationalStatus.Up).Where((NetworkInterface nic) => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211).Where((NetworkInterface nic) => !IsVirtual(nic)).OrderByDescending((NetworkInterface nic) => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet).ThenByDescending(GetNetworkSpeed))
        {
          PhysicalAddress physicalAddress = TryGetPhysicalAddress(networkInterface);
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

    static long GetNetworkSpeed(NetworkInterface networkInterface)
    {
      try
      {
        // An exception from Speed ranks the adapter as 0 instead of aborting the sort.
        return networkInterface.Speed;
      }
      catch (Exception)
      {
        return 0L;
      }
    }

    static PhysicalAddress TryGetPhysicalAddress(NetworkInterface networkInterface)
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

    static bool IsVirtual(NetworkInterface networkInterface)
    {
      string description = networkInterface.Description ?? string.Empty;
      string loweredDescription = description.ToLowerInvariant();
      PhysicalAddress physicalAddress = TryGetPhysicalAddress(networkInterface);
      // An adapter with no address or an all-zero one counts as virtual, so the scan never picks
      // it.
      if (physicalAddress == null || !IsValidPhysicalAddress(physicalAddress))
      {
        return true;
      }

      string macAddress = FormatMacAddress(physicalAddress);
      return VirtualAdapterKeywords.Any(loweredDescription.Contains) || VirtualMacAddressPrefixes.Any((string prefix) => macAddress.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    static bool IsValidPhysicalAddress(PhysicalAddress physicalAddress)
    {
      byte[] addressBytes = physicalAddress.GetAddressBytes();
      return addressBytes.Length != 0 && addressBytes.Any((byte addressByte) => addressByte != 0);
    }

    static string FormatMacAddress(PhysicalAddress physicalAddress)
    {
      return string.Join("-", physicalAddress.GetAddressBytes().Select((byte addressByte) => addressByte.ToString("X2")));
    }

    static string GenerateSimulatedMacAddress()
    {
      byte[] macBytes = new byte[6];
      RandomNumberGenerator.Fill(macBytes);
      // Clears bit 0 and sets bit 1 of the first byte, marking the address unicast and locally
      // administered; 0xA5 becomes 0xA6.
      macBytes[0] = (byte)(macBytes[0] & 254 | 2);
      return string.Join("-", macBytes.Select((byte addressByte) => addressByte.ToString("X2")));
    }

    static bool IsValidMacAddress(string macAddress)
    {
      if (string.IsNullOrWhiteSpace(macAddress))
      {
        return false;
      }

      return MacAddressRegex.IsMatch(macAddress);
    }

    static string GetPersistentMacAddressFilePath()
    {
      if (!string.IsNullOrWhiteSpace(PersistentMacAddressFilePathOverride))
      {
        return PersistentMacAddressFilePathOverride;
      }

      return Path.Combine(GetAuthConfigDirectory(), PersistentMacAddressFileName);
    }

    static string GetAuthConfigDirectory()
    {
      // With InstancePaths.Root set, the file goes under config/auth in that root. Otherwise it
      // goes under Library/Application Support/AppFolderName in the user profile. Both paths pass
      // through ProductStorageScope.Combine.
      var root = InstancePaths.Root;
      if (root != null)
        return ProductStorageScope.Combine(root, "config", "auth");
      return ProductStorageScope.Combine(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", AppFolderName),
        "config",
        "auth");
    }

    /// <summary>
    /// Six two-digit hex groups separated by ':' or '-'; mixed separators are accepted, and no
    /// surrounding text is allowed.
    /// </summary>
    [GeneratedRegex("^([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})$")]
    private static partial Regex MacAddressRegex { get; }
  }
