/*
 * Holds compile-time string constants shared across the tools: branding, registry key paths,
 * update endpoints, log and service names, and the text shown in tray tips, notifications and
 * message boxes. Because the members are const, their values are copied into each assembly that
 * references them when it is compiled. TimeDateTraceListener uses Version to build its log file
 * name.
 */
namespace XenTools
{
    static class XenVersions
    {
        public const string Manufacturer = "GalviTo";

        public const string Product = "GalviTo VM Tools";

        public const string TwoCharBrand = "XS";

        /// <summary>
        /// Appended to the log base name, so each version writes to log files of its own.
        /// </summary>
        public const string Version = "9.6.1.16";

        public const string Copyright = "Copyright 2012-2026 Sample Holdings, Inc.";

        /// <summary>
        /// These key paths carry no hive, so the code that opens them picks one.
        /// </summary>
        public const string InstallAgentRegKey = @"SOFTWARE\GalviTo\XenTools\InstallAgent";
        public const string XenToolsTrayRegKey = @"SOFTWARE\GalviTo\XenTools\XenToolsTray";
        public const string XenSrvDlUrlPath = @"https://www.vendor.example/downloads";
        public const string UpdaterURL = "https://updates.vendor.example/autoupdate.v2.json";
        public const string UserAgent = "GalviTo AutoUpdate";
        public const string UpdaterFileName = "autoupdate.v2.json";
        public const string AllowDriverUpdate = "NO";

        /// <summary>
        /// Joined with XenGuestAgentSubKey, this gives exactly the key that TraceLevel opens under
        /// LocalMachine.
        /// </summary>
        public const string BaseRegKey = @"Software\GalviTo\XenTools";

        public const string BaseInstallDir = @"GalviTo\XenTools";

        public const string OldBaseInstallDir = @"Obrotro\XenTools";

        public const string XenGuestLibLogName = "XenGuestAgent";
        public const string XenGuestLibLogSource = "XenGuestAgentLog";

        public const string StartupRegKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Joining const strings is folded at compile time, so NotifyTitle is itself a constant
        /// built from Product.
        /// </summary>
        public const string NotifyTitle = XenVersions.Product + " AutoUpdate";
        
        public const string XentoolsServicesMonitorRegKey = @"SYSTEM\CurrentControlSet\Services\xenbus_monitor\Request";
        /// <summary>
        /// The three pieces fold into the single constant SYSTEM\CurrentControlSet\Services.
        /// </summary>
        public const string XentoolsServicesRegKey = @"SYSTEM" + @"\CurrentControlSet" + @"\Services";
        /// <summary>
        /// The trailing space here and the leading space in NotifyRegKeyBody1 leave room to join
        /// the two pieces around other text.
        /// </summary>
        public const string NotifyRegKeyBody = @"A new version of XenTools ";
        public const string NotifyRegKeyBody1 = " is now available for installation.";
        /// <summary>
        /// Singular and plural forms. Each ends in a newline so driver names can follow on their
        /// own lines.
        /// </summary>
        public const string XentoolsRebootMsg = "The following driver needs a reboot:\n";
        public const string XentoolsRebootMsg1 = "The following drivers need a reboot:\n";

        /// <summary>
        /// As with the pieces above, the spaces at the joins let other text go between NotifyBody
        /// and NotifyDownload.
        /// </summary>
        public const string NotifyBody = @"A newer version ";
        public const string NotifyDownload = " of XenTools is available. To update, please visit ";
        public const string BTipIcon = "XenToolsTray.xen.ico";
        public const string BTipTitle = "XenTools Installer";
        public const string BTipMsgReboot = "XenTools was installed. A system reboot is required.";
        public const string BTipMsgSuccess = "XenTools was installed successfully.";
        public const string BTipMsgFailed = "XenTools installation failed.";
        public const string BTipMsgInstalling = "XenTools is installing...";
        public const string BTipMsgUnknow = "XenTools installation status unknown.";
        public const string BTipWarnIcon = "XenToolsTray.xenwarn.ico";
        public const string BTrayAbout = "About...";
        public const string BTrayExitItem = "Exit";
        public const string BTrayCheckUpdate = @"Check for Updates...";
        public const string BTrayIconTxt = "GalviTo VM XenTools";
        /// <summary>
        /// Extends the same text as BTrayIconTxt with a status suffix. BTrayFailedIconTxt below is
        /// built the same way.
        /// </summary>
        public const string BTrayRebootIconTxt = "GalviTo VM XenTools" + @" - Installed reboot required.";
        public const string BTrayFailedIconTxt = "GalviTo VM XenTools" + @" - Installation failed.";
 

        public const string BMsgBoxTitle = "GalviTo XenTools";
        public const string BMsgBoxVerInfoStatus = "Unable to check for updates.\n";
        public const string BMsgBoxInstallVersion = "Installed XenTools version is ";
        public const string NoUpdatesMsg = "XenTools is up to date. Current version is ";
        public const string ArchCheckMsg = "Current architecture not supported, update not available.";
        public const string VersionInfoDefaultStatus = "Couldn’t retrieve version. Verify XenTools is installed.";
        public const string BRichBoxWebLinkStatus = "Unable to open the link. Please try again later.";
        public const string XenUpdaterDesc = @"GalviTo VM Tools Management Agent Auto-Updater";
        public const string XenUpdaterDescLong = "Automatically checks and updates GalviTo VM Tools";
        public const string XenUpdaterShort = "ManagementAgentUpdater";
        public const string DeferringMsg = "Deferring check, installer is active.";

        public const string XenGuestLibDesc = @"GalviTo VM Tools Management Agent Support Library";
        public const string XenStoreDesc = @"GalviTo VM Tools XenStore Utility";
        public const string XenIfaceLibDesc = @"GalviTo VM Tools XenIface driver Library";
        public const string XenToolsTrayDesc = @"GalviTo VM Tools Systray Information";
        public const string XenToolsTrayFileName = @"XenToolsTray.exe";
        public const string XenDprivDesc = @"GalviTo VM Tools Deprivileged Client";
        public const string XenDPrivFileName = @"xendpriv.exe";
        public const string XenServiceDesc = @"GalviTo VM Tools Management Agent";
        public const string XenServiceDescLong = @"Monitors and provides various metrics to XenStore";
        /// <summary>
        /// Equals the literal ServiceName that the XenService constructor sets.
        /// </summary>
        public const string XenService = "XenSvc";
        public const string BugtoolScript = @"Diagnostics\xtbugtool.ps1";

        public const string XDInformation = "XenTools updates are managed centrally on this desktop.";
        /// <summary>
        /// The leading backslash lets this be appended directly to BaseRegKey.
        /// </summary>
        public const string XenGuestAgentSubKey = @"\XenGuestAgent";
        /// <summary>
        /// A registry value name, read under whichever key the caller opens.
        /// </summary>
        public const string DisableClipboardValName = "DisableClipboardSync";
        public const string LogoffCheckSysModules = @"SYSTEM\CurrentControlSet\Control\Obrotro\wfshell\TWI";
    }
}
