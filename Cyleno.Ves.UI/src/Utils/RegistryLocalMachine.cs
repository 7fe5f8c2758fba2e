/*
 * Opens an HKEY_LOCAL_MACHINE subkey, making a 32-bit process on 64-bit Windows read the native
 * 64-bit registry view.
 */
namespace Cyleno.Ves.UI.Utils
{
  using System;
  using Microsoft.Win32;

  internal static class RegistryLocalMachine
  {
    public static RegistryKey OpenRegKey(string path, bool writable = false)
    {
      if (string.IsNullOrWhiteSpace(path))
        throw new ArgumentException("path");
        

      RegistryKey rk = null;
      // A 32-bit process on a 64-bit OS would otherwise be redirected to the WOW6432Node view.
      // OpenSubKey returns null when the key is missing, so callers must check the result.
      if (Environment.Is64BitProcess)
      {
        rk = Registry.LocalMachine.OpenSubKey(path, writable);
      }
      else if (Environment.Is64BitOperatingSystem)
      {
        rk = RegistryKey.
          OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).
          OpenSubKey(path, writable);
      }
      else
      {
        rk = Registry.LocalMachine.OpenSubKey(path, writable);
      }

      return rk;
    }
  }
}
