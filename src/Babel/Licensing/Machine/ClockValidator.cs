using System.Security.Permissions;
using System.Management;
using System.Security;

using Microsoft.Win32;

using System;



internal static class ClockValidator
{
    /// <summary>
    /// Returns true if the Temp folder or a recent Application event log entry
    /// carries a timestamp after the end of the given day (today by default).
    /// </summary>
    public static bool IsClockValid(DateTime? now = null)
    {
        var today = (now.HasValue ? now.Value : DateTime.Today).Date.Add(new TimeSpan(23, 59, 59));

        try
        {
            if (System.IO.Directory.GetLastAccessTime(System.IO.Path.GetTempPath()) > today)
                return true;

            var log = new System.Diagnostics.EventLog("Application");
            for (int i = log.Entries.Count - 1, j = 0;     //most recent entries  on the end of the coll
                 i >= 0 && ++j < 100;                      //avoid slow read when the system has a huge number of entries
                 --i)
                if (log.Entries[i].TimeGenerated > today)
                    return true;
        }
        catch { }

        return false;
    }
}
