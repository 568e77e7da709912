using System.Text.RegularExpressions;

namespace PcChecker;

/// <summary>
/// The scanner's built-in lists and patterns. A block list from the server adds to them (or, where
/// the constructor says so, replaces them).
/// </summary>
public partial class Scanner
{
    private static HashSet<string> Set(params string[] items) => new(items, StringComparer.OrdinalIgnoreCase);
    private static KeywordEntry Kw(string name, string severity) => new() { Name = name, Severity = severity };

    // Debuggers, analysis tools and memory editors (process names, without ".exe").
    private static readonly HashSet<string> AnalysisTools = Set(
        "cheatengine", "cheatengine-x86_64", "cheatengine-i386", "cheatengine-x86_64-SSE4-AVX2", "x64dbg", "x32dbg", "ollydbg",
        "ida", "ida64", "idaq", "idaq64", "windbg", "dnSpy", "dnSpy-x86", "ghidraRun", "ReClass.NET", "ReClassEx64", "processhacker",
        "SystemInformer", "HTTPDebuggerUI", "HTTPDebuggerSvc", "Fiddler", "Wireshark", "scylla_x64", "scylla_x86", "KsDumper",
        "KsDumperClient", "ExtremeInjector", "Xenos64", "Xenos", "ArtMoney", "GameConqueror", "apimonitor-x64", "apimonitor-x86");

    private static readonly string[] VmMarkers =
    {
        "vmware", "virtualbox", "vbox", "innotek", "qemu", "kvm", "xen", "parallels", "bochs", "virtual machine", "hyper-v"
    };

    private static readonly string[] VmDrivers =
    {
        "vmmouse.sys", "vmhgfs.sys", "vm3dmp.sys", "vmci.sys", "vmmemctl.sys", "vmrawdsk.sys", "VBoxGuest.sys", "VBoxMouse.sys",
        "VBoxSF.sys", "VBoxVideo.sys", "VBoxWddm.sys", "vioscsi.sys", "viostor.sys", "netkvm.sys", "vioinput.sys", "prl_fs.sys",
        "prl_tg.sys", "xenbus.sys", "xenvbd.sys"
    };

    private static readonly string[] VpnMarkers =
    {
        "vpn", "wireguard", "openvpn", "tap-windows", "tap-win32", "wintun", "nordlynx", "protonvpn", "mullvad", "expressvpn",
        "surfshark", "windscribe", "cyberghost", "hotspot shield", "private internet access", "hamachi", "zerotier", "tailscale",
        "radmin", "softether", "cloudflare warp"
    };

    // Logging and diagnostics services that trace cleaners turn off (terms 4.2).
    private static readonly (string Name, string Label, string Severity, bool MustRun, bool RestartCheck)[] WatchedServices =
    {
        ("EventLog", "Event Log", "high", true, true),
        ("DPS", "Diagnostics", "medium", true, true),
        ("PcaSvc", "Program Compatibility Assistant", "medium", true, true),
        ("SysMain", "SysMain (Prefetch)", "medium", true, true),
        ("DiagTrack", "Telemetry", "low", false, false),
    };

    private static readonly string[] DefaultTrustedPublishers =
    {
        "Microsoft Corporation", "Microsoft Windows", "Google LLC", "Mozilla Corporation", "Valve Corp.", "Rockstar Games, Inc.",
        "Take-Two Interactive Software, Inc.", "NVIDIA Corporation", "Advanced Micro Devices, Inc.", "Intel Corporation",
        "Discord Inc.", "Logitech Inc", "Epic Games Inc.", "Electronic Arts, Inc.", "Ubisoft Entertainment Sweden AB",
        "Cfx.re", "Oracle America, Inc.", "Apple Inc.", "Adobe Inc.", "Realtek Semiconductor Corp.", "Razer USA Ltd."
    };

    // Extensions whose names, hashes and contents are checked in every mode.
    private static readonly string[] DefaultScanExt =
    {
        ".exe", ".dll", ".sys", ".asi", ".lua", ".ahk", ".bat", ".cmd", ".ps1", ".rar", ".zip", ".7z", ".ct"
    };

    // Legitimate system, platform and browser folders whose contents are not reported (standard mode).
    private static readonly string[] DefaultIgnore =
    {
        @"windows\winsxs", @"windows\servicing", @"windows\installer", @"windows\assembly", @"windows\microsoft.net",
        @"windows\softwaredistribution", @"windowsapps", @"windows defender", @"microsoft\edge", @"google\chrome",
        @"mozilla firefox", @"mozilla\firefox", @"bravesoftware", @"opera software", @"microsoft visual studio",
        @"steamapps\common", @"epic games", @"nvidia corporation", @"amd\cnext", @"$recycle.bin\s-1-5-18",
        @"node_modules", @"\.nuget\packages", @"\.gradle", @"\.cargo\registry", @"microsoft\onedrive", @"dropbox\client"
    };

    // Fragments that are always scanned, even inside an ignored folder.
    private static readonly string[] NeverIgnore =
    {
        @"\fivem\", @"\citizenfx\", @"\grand theft auto v\", @"\gtav\", @"\plugins\", @"\scripts\", @"\mods\"
    };

    // Domains the game and its services need; a hosts-file entry for them blocks or redirects the game (terms 4.6).
    private static readonly KeywordEntry[] DefaultProtectedDomains =
    {
        Kw("cfx.re", "high"), Kw("fivem.net", "high"), Kw("runtime.fivem.net", "high"), Kw("keymaster.fivem.net", "high"),
        Kw("lambda.fivem.net", "high"), Kw("servers-frontend.fivem.net", "medium"), Kw("rockstargames.com", "medium"),
        Kw("socialclub.rockstargames.com", "medium"), Kw("prod.cloud.rockstargames.com", "medium"),
        Kw("rsg.sc", "medium")
    };

    // USB ids (VID_xxxx&PID_yyyy prefixes) of devices used as cheat hardware: DMA boards, input spoofers.
    private static readonly KeywordEntry[] DefaultHardwareIds =
    {
        Kw("VID_10EE&PID_0666", "high"),   // Xilinx FPGA (DMA card)
        Kw("VID_0403&PID_601F", "medium"), // FTDI FT601 (DMA card USB link)
        Kw("VID_1D50&PID_6089", "low"),    // HackRF
        Kw("VID_2E8A&PID_000A", "low"),    // Raspberry Pi Pico (input injection)
        Kw("VID_1A86&PID_7523", "low"),    // CH340 serial bridge (KMBox)
    };

    // Keywords searched in AutoHotkey, Lua and Logitech G HUB macro files (terms 4.8).
    private static readonly KeywordEntry[] DefaultMacroStrings =
    {
        Kw("norecoil", "high"), Kw("no recoil", "high"), Kw("anti-recoil", "high"), Kw("antirecoil", "high"),
        Kw("recoil control", "medium"), Kw("rapidfire", "medium"), Kw("rapid fire", "medium"), Kw("triggerbot", "high"),
        Kw("aimbot", "high"), Kw("MoveMouseRelative", "low"), Kw("PixelSearch", "low")
    };

    private static readonly HashSet<string> SkipDirs = Set(
        "$Recycle.Bin", "System Volume Information", "WinSxS", "servicing", "Installer", "assembly", "Microsoft.NET",
        "SoftwareDistribution", "node_modules", ".git", ".svn", "__pycache__", "Config.Msi", "Recovery", "DriverStore",
        "WindowsApps", "Package Cache", "CrashDumps", "Prefetch");

    // Deep mode only skips folders that can't hold anything to find.
    private static readonly HashSet<string> DeepSkipDirs = Set("System Volume Information", ".git", ".svn", "__pycache__");

    // Executables and scripts: their contents are string-scanned in every mode.
    private static readonly HashSet<string> BinaryExt = Set(".exe", ".dll", ".sys", ".asi", ".lua", ".ahk", ".bat", ".cmd", ".ps1", ".ct", ".js", ".py");
    private static readonly HashSet<string> DeepContentExt = Set(".txt", ".ini", ".cfg", ".json", ".xml", ".log", ".dat", ".bin", ".vbs", ".jar", ".msi", ".scr", ".cpl");

    private static readonly HashSet<string> DeletionExt = Set(".exe", ".dll", ".sys", ".asi", ".rar", ".zip", ".7z", ".pf");

    // System DLL names dropped in the game folder to be loaded in place of the real ones.
    private static readonly HashSet<string> ProxyDllMedium = Set(
        "version.dll", "winmm.dll", "dinput8.dll", "xinput1_3.dll", "xinput1_4.dll", "xinput9_1_0.dll", "winhttp.dll",
        "wininet.dll", "dsound.dll", "msimg32.dll", "dbghelp.dll", "hid.dll", "iphlpapi.dll", "uxtheme.dll", "cryptsp.dll");
    // Graphics proxies such as ReShade or ENB.
    private static readonly HashSet<string> ProxyDllLow = Set("d3d9.dll", "d3d10.dll", "d3d11.dll", "d3d12.dll", "dxgi.dll", "opengl32.dll", "d3dcompiler_46e.dll");
    private static readonly HashSet<string> AsiLoaders = Set("ScriptHookV.dll", "ScriptHookVDotNet.asi", "ScriptHookVDotNet2.dll", "ScriptHookVDotNet3.dll", "dinput8.asi", "OpenIV.asi", "ModManager.asi");

    // Files that must be signed by the named publisher.
    private static readonly (string Name, string Publisher)[] DefaultSigners =
    {
        ("FiveM.exe", "Cfx.re"), ("FiveM_b2944_GTAProcess.exe", "Cfx.re"), ("GTA5.exe", "Rockstar Games"),
        ("PlayGTAV.exe", "Rockstar Games"), ("Launcher.exe", "Rockstar Games"), ("explorer.exe", "Microsoft Windows"),
        ("svchost.exe", "Microsoft Windows"), ("lsass.exe", "Microsoft Windows"), ("csrss.exe", "Microsoft Windows"),
        ("winlogon.exe", "Microsoft Windows"), ("services.exe", "Microsoft Windows"), ("smss.exe", "Microsoft Windows"),
        ("taskhostw.exe", "Microsoft Windows"), ("dllhost.exe", "Microsoft Windows"), ("rundll32.exe", "Microsoft Windows"),
        ("conhost.exe", "Microsoft Windows"), ("spoolsv.exe", "Microsoft Windows"), ("RuntimeBroker.exe", "Microsoft Windows"),
        ("Discord.exe", "Discord Inc."), ("steam.exe", "Valve"),
    };

    // Trace-cleaning and process-manipulation tools (terms 4.2): exe stem, display name, severity.
    private static readonly (string Key, string Label, string Severity)[] DefaultEvasionTools =
    {
        ("ccleaner", "CCleaner", "low"), ("ccleaner64", "CCleaner", "low"), ("bleachbit", "BleachBit", "medium"),
        ("privazer", "PrivaZer", "medium"), ("lastactivityview", "LastActivityView", "medium"),
        ("executedprogramslist", "ExecutedProgramsList", "medium"), ("usbdeview", "USBDeview", "low"),
        ("shellbagsview", "ShellBagsView", "medium"), ("eraser", "Eraser", "medium"), ("sdelete", "SDelete", "medium"),
        ("sdelete64", "SDelete", "medium"), ("wisecare365", "Wise Care 365", "low"), ("processhacker", "Process Hacker", "medium"),
        ("systeminformer", "System Informer", "medium"), ("pchunter64", "PC Hunter", "high"), ("pchunter32", "PC Hunter", "high"),
        ("kdmapper", "kdmapper", "high"), ("timestomp", "Timestomp", "high"), ("setmace", "SetMACE", "high"),
        ("runasdate", "RunAsDate", "medium"), ("hwidspoofer", "HWID spoofer", "high"),
    };

    // DLLs shipped with GTA V.
    private static readonly HashSet<string> VanillaGtaDlls = Set(
        "bink2w64.dll", "d3dcompiler_46.dll", "d3dcsx_46.dll", "GFSDK_ShadowLib.win64.dll", "GFSDK_TXAA.win64.dll",
        "GFSDK_TXAA_AlphaResolve.win64.dll", "GPUPerfAPIDX11-x64.dll", "NvPmApi.Core.win64.dll", "steam_api64.dll",
        "socialclub.dll", "libcurl.dll", "zlib1.dll", "amd_ags_x64.dll", "nvngx_dlss.dll", "ffx_fsr2_api_x64.dll",
        "ffx_fsr2_api_dx12_x64.dll", "sl.interposer.dll", "sl.common.dll", "sl.dlss.dll");

    // FiveM.app sub-trees that hold caches, crash dumps and logs.
    private static readonly string[] FiveMSkipParts =
    {
        @"\data\cache\", @"\data\server-cache\", @"\data\server-cache-priv\", @"\data\nui-storage\", @"\crashes\",
        @"\logs\", @"\cef\", @"\citizen\common\data\"
    };

    // Placeholder values firmware ships instead of real identifiers.
    private static readonly HashSet<string> GenericIdValues = Set(
        "To be filled by O.E.M.", "To Be Filled By O.E.M.", "Default string", "System Serial Number", "System Product Name",
        "System manufacturer", "Not Applicable", "Not Specified", "None", "N/A", "0", "00000000", "0000000000000000",
        "123456789", "Chassis Serial Number", "Base Board Serial Number", "OEM", "O.E.M.", "Invalid",
        "03000200-0400-0500-0006-000700080009", "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", "00000000-0000-0000-0000-000000000000");

    // Signed drivers with known flaws that are loaded to reach the kernel (BYOVD).
    private static readonly (string Name, string Severity)[] DefaultVulnerableDrivers =
    {
        ("iqvw64e.sys", "high"), ("gdrv.sys", "medium"), ("RTCore64.sys", "medium"), ("dbutil_2_3.sys", "high"),
        ("AsIO.sys", "low"), ("AsIO2.sys", "low"), ("AsIO3.sys", "low"), ("WinRing0x64.sys", "low"), ("WinRing0.sys", "low"),
        ("capcom.sys", "high"), ("cpuz141_x64.sys", "medium"), ("mhyprot2.sys", "high"), ("kprocesshacker.sys", "medium"),
        ("procexp152.sys", "low"), ("ene.sys", "low"), ("atillk64.sys", "medium"), ("inpoutx64.sys", "medium"),
        ("physmem.sys", "high"), ("AsrDrv104.sys", "medium"), ("ATSZIO64.sys", "medium"), ("BS_Flash64.sys", "medium"),
        ("speedfan.sys", "low"), ("ntiolib_x64.sys", "medium"), ("lha.sys", "medium"), ("echo_driver.sys", "high"),
    };

    // Cheat sites and license servers, searched among the addresses the DNS client resolved (terms 4.5).
    private static readonly KeywordEntry[] DefaultNetworkStrings =
    {
        Kw("unknowncheats", "medium"), Kw("skript.gg", "high"), Kw("eulen", "high"), Kw("redengine", "high"),
        Kw("hx-cheats", "high"), Kw("susano", "high"), Kw("keyser", "medium"), Kw("tzx", "medium"), Kw("cheatengine.org", "low"),
        Kw("lynxmenu", "high"), Kw("absolute-menu", "high"), Kw("desudo", "high"), Kw("fivemhacks", "high"), Kw("sellix.io", "low"),
    };

    // Words searched in Explorer's memory (terms 4.5).
    private static readonly KeywordEntry[] DefaultExplorerStrings =
    {
        Kw("aimbot", "high"), Kw("triggerbot", "high"), Kw("wallhack", "high"), Kw("inject", "medium"), Kw("injector", "medium"),
        Kw("bypass", "medium"), Kw("spoof", "medium"), Kw("spoofer", "high"), Kw("mod menu", "high"), Kw("modmenu", "high"),
        Kw("esp", "low"), Kw("executor", "medium"), Kw("loader", "low"), Kw("cheat", "medium"),
    };

    // A drive-letter or device path, as it is stored in registry blobs, shortcuts, Jump Lists and memory.
    private const string PathPattern = @"(?:\b[A-Za-z]:|\\Device\\HarddiskVolume\d+)\\[^:*?""<>|\x00-\x1f]{1,260}";
    private static readonly Regex WidePathRx = new(PathPattern, RegexOptions.Compiled);
    private static readonly Regex ArtifactPathRx = WidePathRx;
    private static readonly Regex LivePathRx = WidePathRx;

    // "…\Windows Defender\Exclusions\Paths\C:\x = 0x0": group 1 the kind, group 2 the excluded value.
    private static readonly Regex DefExclRx = new(@"Exclusions\\(Paths|Processes|Extensions|IpAddresses|TemporaryPaths)\\(.+?)(?:\s*=\s*0x[0-9a-f]+)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);
    // Defender threat names: Type:Platform/Family, e.g. "HackTool:Win64/Cheatengine".
    private static readonly Regex ThreatRx = new(@"^[A-Za-z]+:[A-Za-z0-9]+/\S+$");
    private static readonly Regex UsnReasonRx = new(@"^0x[0-9A-Fa-f]{8}$");
    private static readonly Regex UsnTimeRx = new(@"\d{1,4}[./-]\d{1,2}[./-]\d{1,4}\.?\s+\d{1,2}:\d{2}(?::\d{2})?(?:\s?[AP]M)?", RegexOptions.IgnoreCase);
    private static readonly Regex VirtualDiskRx = new(@"Microsoft Virtual Disk|Msft Virtual|QEMU|VMware|VBOX|vDisk|Virtual HD", RegexOptions.IgnoreCase);
}
