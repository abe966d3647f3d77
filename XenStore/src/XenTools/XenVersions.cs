/*
 * Holds the shared text for the tools: a version string, display and notification wording,
 * registry key paths, file names, log names and service names. Every member is a `const` string,
 * so a compiled caller embeds the value itself, and any caller that uses it must be rebuilt to
 * pick up a change. Some entries are sentence fragments with leading or trailing spaces or a
 * trailing newline, so they read correctly only when joined to other text.
 */
using System;

namespace XenTools
{
    static class XenVersions
    {
        /// <summary>
        /// This is a four-part dotted version written as plain text, not a System.Version.
        /// </summary>
        public const String Version = "9.6.1.16";

        public const String BTrayCheckUpdate                   = "Check for Updates...";
            
        /// <summary>
        /// Verbatim (@) strings keep backslashes literal. The registry paths here have no hive
        /// prefix, so the caller must choose the root key, for example local machine or current
        /// user.
        /// </summary>
        public const String XentoolsServicesMonitorRegKey      = @"SYSTEM\CurrentControlSet\Services\xenbus_monitor\Request";
    
        public const String XenGuestLibLogName                 = @"XenGuestAgent";

        public const String BMsgBoxTitle                       = "GalviTo XenTools";

        public const String XenUpdaterDescLong                 = "Automatically checks and updates GalviTo VM Tools";

        /// <summary>
        /// This ends with a space and NotifyDownload begins with one. Joining NotifyBody + version
        /// + NotifyDownload + a link therefore gives text that is spaced correctly around the
        /// inserted version.
        /// </summary>
        public const String NotifyBody                         = "A newer version ";

        public const String BTipMsgSuccess                     = "XenTools was installed successfully.";

        public const String BTrayAbout                         = "About...";

        public const String StartupRegKey                      = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public const String UpdaterURL                         = "https://pvupdates.vmd.obrotro.com/autoupdate.v2.json";

        public const String XenSrvDlUrlPath                    = "https://www.galvito.com/downloads";

        public const String LogoffCheckSysModules              = @"SYSTEM\CurrentControlSet\Control\Obrotro\wfshell\TWI";

        public const String XenUpdaterShort                    = "ManagementAgentUpdater";

        public const String XenGuestLibDesc                    = "GalviTo VM Tools Management Agent Support Library";

        public const String XenServiceDescLong                 = "Monitors and provides various metrics to XenStore";

        public const String DeferringMsg                       = "Deferring check, installer is active.";

        public const String ArchCheckMsg                       = "Current architecture not supported, update not available.";

        public const String XenToolsTrayRegKey                 = @"SOFTWARE\GalviTo\XenTools\XenToolsTray";

        /// <summary>
        /// This and BTipWarnIcon are dotted file names rather than paths, with the same prefix as
        /// XenToolsTrayFileName.
        /// </summary>
        public const String BTipIcon                           = "XenToolsTray.xen.ico";

        public const String BTrayExitItem                      = "Exit";

        public const String BTrayRebootIconTxt                 = "GalviTo VM XenTools - Installed reboot required.";

        public const String XDInformation                      = "XenTools updates are managed centrally on this desktop.";

        public const String Product                            = "GalviTo VM Tools";

        public const String NoUpdatesMsg                       = "XenTools is up to date. Current version is ";

        public const String InstallAgentRegKey                 = @"SOFTWARE\GalviTo\XenTools\InstallAgent";

        public const String BTipTitle                          = "XenTools Installer";

        public const String BTipMsgFailed                      = "XenTools installation failed.";

        public const String Manufacturer                       = "GalviTo";

        public const String XentoolsServicesRegKey             = @"SYSTEM\CurrentControlSet\Services";

        public const String BTrayFailedIconTxt                 = "GalviTo VM XenTools - Installation failed.";

        public const String XenDPrivFileName                   = "xendpriv.exe";

        public const String TwoCharBrand                       = "XS";

        public const String Copyright                          = "Copyright 2012-2026 Northwind Systems, Ltd.";

        /// <summary>
        /// This starts with a space so it can follow NotifyRegKeyBody and an inserted version
        /// string.
        /// </summary>
        public const String NotifyRegKeyBody1                  = " is now available for installation.";

        public const String DisableClipboardValName            = "DisableClipboardSync";

        public const String UserAgent                          = "GalviTo AutoUpdate";

        public const String BTipWarnIcon                       = "XenToolsTray.xenwarn.ico";

        public const String BTipMsgReboot                      = "XenTools was installed. A system reboot is required.";

        public const String NotifyDownload                     = " of XenTools is available. To update, please visit ";

        /// <summary>
        /// This is the plural form of XentoolsRebootMsg. Both end in "\n" so that driver names can
        /// follow on new lines.
        /// </summary>
        public const String XentoolsRebootMsg1                 = "The following drivers need a reboot:\n";

        public const String XenStoreDesc                       = "GalviTo VM Tools XenStore Utility";

        public const String NotifyRegKeyBody                   = "A new version of XenTools ";

        public const String BMsgBoxVerInfoStatus               = "Unable to check for updates.\n";

        public const String BRichBoxWebLinkStatus              = "Unable to open the link. Please try again later.";

        /// <summary>
        /// Both install directory values are relative paths with no drive or root, so they need a
        /// base folder prepended.
        /// </summary>
        public const String OldBaseInstallDir                  = @"Obrotro\XenTools";

        /// <summary>
        /// The apostrophe here is a typographic (non-ASCII) character, not "'", so comparisons
        /// against typed text would not match.
        /// </summary>
        public const String VersionInfoDefaultStatus           = "Couldn’t retrieve version. Verify XenTools is installed.";

        public const String BugtoolScript                      = @"Diagnostics\xtbugtool.ps1";
        
        /// <summary>
        /// This is a regular string, so "\\" is one backslash. Appending it to a key path such as
        /// one of the registry constants forms a subkey path.
        /// </summary>
        public const String XenGuestAgentSubKey                = "\\XenGuestAgent";

        public const String BTipMsgUnknow                      = "XenTools installation status unknown.";

        public const String XenIfaceLibDesc                    = "GalviTo VM Tools XenIface driver Library";

        public const String XenGuestLibLogSource               = @"XenGuestAgentLog";

        public const String XentoolsRebootMsg                  = "The following driver needs a reboot:\n";

        public const String XenUpdaterDesc                     = @"GalviTo VM Tools Management Agent Auto-Updater";

        public const String BMsgBoxInstallVersion              = "Installed XenTools version is ";

        public const String NotifyTitle                        = "GalviTo VM Tools AutoUpdate";

        public const String BaseInstallDir                     = @"GalviTo\XenTools";

        public const String BTrayIconTxt                       = "GalviTo VM XenTools";

        public const String XenToolsTrayFileName               = "XenToolsTray.exe";

        public const String XenService                         = "XenSvc";

        /// <summary>
        /// This is the text "NO", not a bool, so any check against it is a string comparison.
        /// </summary>
        public const String AllowDriverUpdate                  = "NO";

        public const String XenServiceDesc                     = @"GalviTo VM Tools Management Agent";

        public const String XenDprivDesc                       = @"GalviTo VM Tools Deprivileged Client";

        public const String UpdaterFileName                    = "autoupdate.v2.json";

        public const String XenToolsTrayDesc                   = "GalviTo VM Tools Systray Information";

        public const String BaseRegKey                         = @"Software\GalviTo\XenTools";

        public const String BTipMsgInstalling                  = "XenTools is installing...";
    }
}
