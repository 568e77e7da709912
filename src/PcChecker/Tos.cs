/*
 * Holds the terms-of-use and privacy text shown before a scan, together with its version string.
 * Both are compile-time constants, so nothing here runs.
 */
namespace PcChecker;

/// <summary>Shared scan terms. Update the version when this text changes.</summary>
public static class Tos
{
    /// <summary>
    /// Duplicates the version written in the heading of Text, and both have to change together.
    /// Because this is a const, its value is copied into any referencing assembly when that
    /// assembly is compiled, so other assemblies see a new value only after they are rebuilt.
    /// </summary>
    public const string Version = "5.0";

    /// <summary>
    /// Raw string literal: the closing quotes sit at column zero, so no indentation is stripped and
    /// every line keeps the text exactly as written. Double quotes and backslashes, as in the
    /// sample user path, need no escaping. Line breaks are those of the source file. The text is
    /// static data, so any change in what the scan collects has to be reflected here by hand,
    /// together with a bump of Version.
    /// </summary>
    public const string Text = """
TERMS OF USE AND PRIVACY NOTICE – VERITY PC CHECKER (v5.0)

Please read this carefully. The scan only starts after you accept these terms and enter the access code you received from staff.

1. Who processes your data
Controller: [SERVER NAME] and its staff. Contact for privacy questions: [CONTACT, e.g. e-mail or Discord ticket].
The only purpose is to check whether cheats are used on the server. The legal basis is your consent, given by accepting these terms.

2. Age
If you are under 16, you may only accept with the consent of your parent or legal guardian. If you do not have it, do not accept and tell staff.

3. Voluntary
The scan is voluntary. You can stop it at any time by closing the window. The consequences of refusing or stopping (for example access to the server) are set by the server rules, not by this application.

4. What Verity checks
Verity asks for administrator rights because several Windows traces can only be read that way. The scan runs locally on your PC. It does not upload whole files, memory or logs, only the data listed in section 6.

4.1 Baseline
• how long the PC has been on; whether FiveM and GTA V are running and for how long
• your clock compared with internet time sources (google.com, cloudflare.com, microsoft.com and the server; only the response time is read) and the log of manual clock changes

4.2 Trace cleaning and tampering
• the state and start time of logging services (Event Log, Diagnostics, Program Compatibility Assistant, SysMain, Telemetry) and the log of event log clearing
• all Windows Defender exclusions, the log of exclusion changes, Defender and code integrity detections
• the name, ID and time of connected and removed USB storage devices and virtual disks; the file names of recently used ISO/VHD images
• traces of known trace-cleaning and process-manipulation tools

4.3 Programs that were started
• programs started in the last 24 hours (Prefetch, BAM, running processes): name, path, start time
• digital signature and publisher, size, fingerprint (SHA-256, SHA-1, PE header data), imported system functions, compared with the server block list
• earlier execution traces stored by Windows: UserAssist, ShimCache, Amcache, PCA log, MuiCache, shortcut and Jump List targets matching the block list

4.4 Deleted and renamed files
• the file system journal (USN) for the last 2 hours (24 hours in deep mode): which .exe, .dll, .sys, .asi, .rar, .zip, .7z and Prefetch files were deleted or renamed, where and when
• Recycle Bin contents (original name, location and deletion time)
• the Windows program inventory (Amcache, PCA) compared with whether the files still exist

4.5 Live memory (since the last restart)
• DNS client memory: searched for predefined cheat sites and license servers only. Other visited addresses are NOT collected or sent, only matches and their immediate context (about 120 characters)
• Explorer memory: predefined words (e.g. aimbot, inject, bypass, spoof) and opened paths that match the block list
• Program Compatibility Assistant and Diagnostics memory: programs started since boot; only those from user, temporary or removable locations, or matching the block list, are reported
• FiveM/GTA memory: predefined cheat strings, injected (file-less) code and threads, and modules loaded into the game
Verity never reads the password process (lsass) and does not touch protected Windows processes.

4.6 Game folders
• plugins (.asi, .dll) in the FiveM and GTA V folders: name, size, modification time, signature
• weapon and character settings (weapons.meta, peds.meta, visualsettings.dat), file lists of mods archives (RPF)
• the hosts file and firewall rules that block the game

4.7 Hardware identifiers
• motherboard, system and BIOS vendor, model, serial number, system UUID, disk model and serial, network adapter factory and current MAC address, and whether different Windows sources agree
• real serial numbers and MAC addresses are NOT sent, only a one-way fingerprint (hash) that cannot be reversed (see sections 6 and 7)

4.8 System and drivers
• installed programs, services, kernel drivers (name, location, signature), autostart entries, scheduled tasks
• boot settings (test signing, debug mode, code integrity, memory integrity)
• file and folder NAMES on internal and connected drives, known cheat strings inside executables and scripts, file names inside .zip files in Downloads/Desktop/Temp
• cheat keywords in macro and script files (AutoHotkey, Lua, Logitech G HUB), Python package folder names, transparent full-screen windows (process name, window title)
• In deep mode (only if staff requests it) there are no folder exclusions and executables are scanned to a larger size. This can take more than an hour

4.9 Environment, network and scan integrity
• whether the PC is a virtual machine and when Windows was installed
• names of active VPN or virtual network adapters, system proxy settings
• the remote address (IP:port) of current connections of suspicious (unsigned, user-folder) programs
• parent process and start time of running programs
• whether a debugger or analysis tool is watching Verity or tampering with it; the fingerprint of the Verity exe

5. What Verity does NOT do
• It does not read or send the content of your documents, pictures, videos or messages
• It does not collect your browsing history, passwords, browser data, cookies, Discord token, game or other accounts
• It does not take screenshots, record audio or video, or log keystrokes
• It does not change, delete or install anything; the scan is read-only
• It does not keep running in the background and does not start again on its own

6. What is sent to staff
The data travels over an encrypted (HTTPS) connection to the server's Verity service and is shown only to authorized staff on the Verity dashboard:
• the fact and time of acceptance, the terms version, the PC name
• suspicious findings: name, severity, file or folder path, time, description and, for memory findings, the immediate text context
• programs started in the last 24 hours (name, path, time, signature)
• files deleted or renamed in the last 2 (deep mode: 24) hours (name, path, time)
• the memory traces described above, plugins and modified files of the game folders
• hardware fingerprints (hashes) and descriptions of mismatches
• number of scanned items, duration, PC uptime, FiveM and GTA V state, clock difference
Paths can contain your Windows user name (e.g. C:\Users\yourname\...).
Verity itself only tells you that the scan finished. The detailed result is visible only to staff.

7. Retention
• Scan reports are kept on the dashboard for at most [RETENTION, e.g. 90 days], unless they are needed longer because of a ban or a dispute.
• Hardware fingerprints are linked to the scan and kept for at most 12 months to detect hardware ID spoofing in later checks. If you are banned, staff may add your fingerprint to the banned machines list so the same PC cannot return with another account.
• Verity leaves no data on your PC.

8. Your rights
You can ask what data we store about you, ask for correction or deletion, and withdraw your consent (this does not affect processing before the withdrawal). Use the contact above; we answer within 30 days.
If you think your data is processed unlawfully, you can complain to the Hungarian National Authority for Data Protection and Freedom of Information (NAIH, www.naih.hu) or go to court.

9. How findings are evaluated
A finding is not proof on its own: legitimate programs can trigger signals too. Staff decide after reviewing the findings manually. If you think a decision is wrong, you can ask for a review at the contact above and explain your side.

10. Acceptance
By ticking "I have read and accept the terms" you confirm that you understand the above, that the PC is yours or you are allowed to authorize the scan on it, and that you consent to the processing described.
""";
}
