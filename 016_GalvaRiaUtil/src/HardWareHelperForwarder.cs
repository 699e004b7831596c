/*
 * Exposes HardwareHelper's adapter list and identifier lookup under another class name; the
 * property reads and writes the same shared static.
 */
using System.Net.NetworkInformation;

namespace GalvaRia.Util;

  public static class HardWareHelper
  {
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
