/*
 * Looks for signs that Windows services and event logs were tampered with, and lists Plug and Play
 * devices through SetupDi. ServiceHealth and EventLogRestarts both compare timestamps against
 * BootReference, which is computed once and cached in _bootRef. The event log checks go through
 * ReadEventsQuery, which passes each record to a handler that decides whether to call Add. Logs or
 * services that cannot be read are recorded in _notes rather than as findings, and _items counts
 * each service and event record examined.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;
using System.Text;

namespace PcChecker;

public partial class Scanner
{
    /// <summary>
    /// Takes the earliest start time among processes named services (the service control manager,
    /// which starts early in boot) as the boot moment. If none can be read, it falls back to now
    /// minus the system tick count: a tick count of 3,600,000 ms gives one hour ago. Later calls
    /// return the cached value.
    /// </summary>
    private DateTime? BootReference()
    {
        if (_bootRef != null) return _bootRef;
        DateTime? oldest = null;
        foreach (var svc in Process.GetProcessesByName("services"))
        {
            // StartTime can throw for processes this one may not inspect. Such entries are
            // skipped, and each process object is disposed either way.
            try
            {
                var t = svc.StartTime;
                if (oldest == null || t < oldest) oldest = t;
            }
            catch { }
            finally { svc.Dispose(); }
        }
        DateTime boot = oldest ?? DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        return _bootRef = boot;
    }

    /// <summary>
    /// Opens the service control manager, then the named service, and reads its status into a
    /// 64-byte buffer. The int at offset 4 is returned as the state and the int at offset 28 as the
    /// process id. Null means some step failed. The finally block frees the buffer and closes
    /// whichever handles were opened.
    /// </summary>
    private static (int State, int Pid)? QueryService(string name)
    {
        nint scm = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
        if (scm == nint.Zero) return null;
        nint svc = nint.Zero, buf = nint.Zero;
        try
        {
            svc = OpenServiceW(scm, name, SERVICE_QUERY_STATUS);
            if (svc == nint.Zero) return null;
            buf = Marshal.AllocHGlobal(64);
            if (!QueryServiceStatusEx(svc, SC_STATUS_PROCESS_INFO, buf, 64, out _)) return null;
            return (Marshal.ReadInt32(buf, 4), Marshal.ReadInt32(buf, 28));
        }
        finally
        {
            if (buf != nint.Zero) Marshal.FreeHGlobal(buf);
            if (svc != nint.Zero) CloseServiceHandle(svc);
            CloseServiceHandle(scm);
        }
    }

    /// <summary>
    /// Codes outside the listed states map to a fallback word instead of throwing.
    /// </summary>
    private static string StateName(int s) => s switch
    {
        SERVICE_STOPPED => "stopped",
        SERVICE_START_PENDING => "starting",
        SERVICE_STOP_PENDING => "stopping",
        SERVICE_RUNNING => "running",
        SERVICE_CONTINUE_PENDING => "resuming",
        SERVICE_PAUSE_PENDING => "pausing",
        SERVICE_PAUSED => "paused",
        _ => "ismeretlen"
    };

    /// <summary>
    /// For each watched service, a missing Start value skips it, and Start 4 (disabled) is
    /// reported. A service that is not running is reported only when mustRun is set. A running
    /// service with restartCheck is reported when its host process started more than 10 minutes
    /// after the boot reference: with boot at 08:00, a host started at 08:25 is flagged, but one
    /// started at 08:05 is not.
    /// </summary>
    private void ServiceHealth()
    {
        var boot = BootReference();
        foreach (var (name, label, severity, mustRun, restartCheck) in WatchedServices)
        {
            int? start = null;
            Try(() =>
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@$"SYSTEM\CurrentControlSet\Services\{name}");
                if (k?.GetValue("Start") is int v) start = v;
            });
            if (start == null) continue;
            _items++;
            if (start.Value == 4)
            {
                Add(severity, "Cleanup check", label + " is disabled", $"The {name} service startup type is Disabled. Trace cleaners and \"optimizers\" often turn it off.");
                continue;
            }
            var st = QueryService(name);
            if (st == null) { _notes.Add($"The state of the {name} service cannot be queried."); continue; }
            if (st.Value.State != SERVICE_RUNNING)
            {
                if (mustRun) Add(severity, "Cleanup check", label + " is not running", $"The {name} service should be running, but it is: {StateName(st.Value.State)}.");
                continue;
            }
            // A PID of 0 or less means there is no host process to inspect, so the restart
            // comparison is skipped.
            if (!restartCheck || boot == null || st.Value.Pid <= 0) continue;
            DateTime? hostStart = null;
            Try(() => { using var sp = Process.GetProcessById(st.Value.Pid); hostStart = sp.StartTime; });
            if (hostStart is DateTime hs && hs > boot.Value.AddMinutes(10))
            {
                var ago = DateTime.Now - hs;
                var upFor = DateTime.Now - boot.Value;
                Add(severity, "Cleanup check", label + " restarted recently",
                    $"The {name} service has only been running for {FormatSpan(ago.TotalSeconds)}, while Windows has been up for {FormatSpan(upFor.TotalSeconds)}. This can indicate a trace cleaner.");
            }
        }
    }

    // Reads a log by its own query string (reader + query API, released right away).
    private void ReadEventsQuery(string log, string query, Action<EventRecord> handle)
    {
        // At most 1000 records are read, because the counter is checked before ReadEvent and the
        // 1001st record is never fetched. Each record is disposed after its handler runs. Any
        // exception ends the read with one note, and findings from records already handled are
        // kept.
        try
        {
            using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, query));
            EventRecord? rec;
            int n = 0;
            while (n++ < 1000 && (rec = reader.ReadEvent()) != null)
                using (rec)
                {
                    _items++;
                    handle(rec);
                }
        }
        catch { _notes.Add($"Events of the {log} log cannot be read (query)."); }
    }

    private void EventLogRestarts()
    {
        var boot = BootReference();
        if (boot == null) return;
        // log-based lookup for a week back; the boot-time comparison below keeps
        // it to starts and stops that happened after this boot
        ReadEventsQuery("System", "*[System[(EventID=6005 or EventID=6006) and TimeCreated[timediff(@SystemTime) <= 604800000]]]", e =>
        {
            // Events in the first 10 minutes after the boot reference count as the normal
            // boot-time start and are skipped. Events without a timestamp are skipped too.
            if (e.TimeCreated is not DateTime t || t <= boot.Value.AddMinutes(10)) return;
            Add("high", "Cleanup check", "The Event Log service stopped or restarted after boot",
                $"{(e.Id == 6005 ? "started" : "stopped")}: {t:yyyy-MM-dd HH:mm}, Windows boot: {boot.Value:yyyy-MM-dd HH:mm}");
        });
    }

    private void DefenderConfigChanges()
    {
        int count = 0;
        // Reads Defender event 5007 from the last 2592000000 ms (30 days) and reports at most 20
        // exclusion changes.
        ReadEventsQuery("Microsoft-Windows-Windows Defender/Operational", "*[System[(EventID=5007) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]", e =>
        {
            if (count >= 20) return;
            var props = e.Properties.Select(x => x.Value?.ToString() ?? "").ToList();
            // Property 2 is treated as the old value and property 3 as the new one. They are
            // joined so that DefExclRx finds the exclusion kind and value on either side.
            string oldV = props.Count > 2 ? props[2] : "", newV = props.Count > 3 ? props[3] : "";
            var m = DefExclRx.Match(oldV + "\n" + newV);
            if (!m.Success) return;
            string kind = m.Groups[1].Value, val = m.Groups[2].Value.Trim();
            bool wasOld = DefExclRx.IsMatch(oldV), nowNew = DefExclRx.IsMatch(newV);
            // The direction comes from which side matches: only the old value means removed, only
            // the new value means added, and both means changed.
            string dir = wasOld && !nowNew ? "removed" : nowNew && !wasOld ? "added" : "changed";
            // A missing timestamp counts as 999 days, so a removal without a time is rated medium
            // rather than high.
            double days = e.TimeCreated is DateTime td ? (DateTime.Now - td).TotalDays : 999;
            // Removals within 2 days are high, and older removals are medium. Additions and
            // changes are medium only for broad exclusions or for folders InUserWritable accepts,
            // otherwise info. The trailing backslash is normalized, so C:\Tools and C:\Tools\ are
            // both checked as C:\Tools\.
            string sev = dir == "removed"
                ? (days <= 2 ? "high" : "medium")
                : IsBroadExclusion(val) || InUserWritable(val.TrimEnd('\\') + @"\") ? "medium" : "info";
            // The counter grows only for reported entries, so the cap of 20 limits findings, not
            // events read.
            count++;
            Add(sev, "Defender exclusion (log)", "Defender exclusion " + dir,
                $"{kind}: {val} ({dir}: {e.TimeCreated:yyyy-MM-dd HH:mm})");
        });
    }

    // ---- SetupDi device date (PnP log date) ----
    private static DateTime? GetDeviceDate(nint set, ref SP_DEVINFO_DATA d, uint pid)
    {
        var key = new DEVPROPKEY { fmtid = DevPropFmt, pid = pid };
        var buf = new byte[8];
        // The value is accepted only as an 8-byte FILETIME property. Any other type or a failed
        // call gives null, and a zero or negative FILETIME is treated as no date.
        if (!SetupDiGetDevicePropertyW(set, ref d, ref key, out uint type, buf, 8, out _, 0)
            || type != 0x10 /* DEVPROP_TYPE_FILETIME */) return null;
        long ft = BitConverter.ToInt64(buf, 0);
        return ft <= 0 ? null : DateTime.FromFileTime(ft);
    }

    private static string? GetDeviceString(nint set, ref SP_DEVINFO_DATA d, uint pid)
    {
        var key = new DEVPROPKEY { fmtid = DevNameFmt, pid = pid };
        // The first call, with no buffer, only reports the required size. A size of zero or over
        // 4096 bytes is rejected before the second call fills the buffer, which is decoded as
        // UTF-16 with trailing NULs removed.
        SetupDiGetDevicePropertyW(set, ref d, ref key, out _, null, 0, out uint sz, 0);
        if (sz == 0 || sz > 4096) return null;
        var buf = new byte[sz];
        if (!SetupDiGetDevicePropertyW(set, ref d, ref key, out _, buf, sz, out _, 0)) return null;
        return Encoding.Unicode.GetString(buf).TrimEnd('\0');
    }

    private List<DeviceRec> EnumDevices(string enumerator, bool presentOnly)
    {
        var list = new List<DeviceRec>();
        // DIGCF_ALLCLASSES together with an enumerator name limits the set to that enumerator's
        // devices across all classes, and presentOnly adds DIGCF_PRESENT. Both zero and -1 (the
        // invalid handle value) count as failure and give an empty list.
        nint set = SetupDiGetClassDevsW(nint.Zero, enumerator, nint.Zero, DIGCF_ALLCLASSES | (presentOnly ? DIGCF_PRESENT : 0));
        if (set == nint.Zero || set == new nint(-1)) return list;
        try
        {
            for (uint i = 0; ; i++)
            {
                // cbSize must be set before each enumeration call. The loop ends at the first
                // index SetupDiEnumDeviceInfo rejects.
                var d = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
                if (!SetupDiEnumDeviceInfo(set, i, ref d)) break;
                var sb = new StringBuilder(512);
                // Devices whose instance id cannot be read into the 512-character buffer are
                // skipped.
                if (!SetupDiGetDeviceInstanceIdW(set, ref d, sb, (uint)sb.Capacity, out _)) continue;
                // property ids: 14 = friendly name, 2 = device description
                string name = GetDeviceString(set, ref d, 14u) ?? GetDeviceString(set, ref d, 2u) ?? "";
                // The name falls back to an empty string. The two dates come from properties 102
                // and 103 and may each be null.
                list.Add(new DeviceRec(sb.ToString(), name,
                    GetDeviceDate(set, ref d, 102u),
                    GetDeviceDate(set, ref d, 103u)));
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return list;
    }
}
