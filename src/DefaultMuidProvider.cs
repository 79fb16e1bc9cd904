/*
 * Reads a machine identifier by running WMIC to query the computer system product UUID and keeping
 * the text after the last "=" in its output. WMIC is taken from one of two System32 paths if
 * present, otherwise resolved by the name "wmic". A fixed fallback string is returned when the
 * process can't be started.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using PriteTor.RTBI.Revit.Models;

namespace PriteTor.RTBI.Revit.Addin.Implementations;

internal class DefaultMuidProvider : IMuidProvider
{
    public string GetMuid()
    {
        var muid = "something-went-wrong";

        var wmicExe = "wmic";

        if (File.Exists(@"C:\Windows\System32\wbem\WMIC.exe"))
        {
            wmicExe = @"C:\Windows\System32\wbem\WMIC.exe";
        }
        else if (File.Exists(@"C:\Windows\System32\WMIC.exe"))
        {
            wmicExe = @"C:\Windows\System32\WMIC.exe";
        }

        using var p = new Process()
        {
            StartInfo = new ProcessStartInfo()
            {
                FileName = wmicExe,
                Arguments = "path win32_computersystemproduct get uuid /Value",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            }
        };
        try
        {
            p.Start();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Where WMIC can't be started, as on Windows versions without it, the fallback is returned.
            return muid;
        }
        // To avoid deadlocks, read the output stream first and then wait.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // For output such as "UUID=ABC", trimming and splitting on '=' gives ["UUID", "ABC"], and
        // Last returns "ABC"; output with no '=' is returned whole after trimming.
        muid = output.Trim().Split(['='])!.Last();
        return muid;
    }
}
