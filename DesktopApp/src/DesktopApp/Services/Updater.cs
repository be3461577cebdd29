/*
 * Runs a periodic update check. A timer calls CheckUpdates, which downloads the appcast with
 * ReadFeedAsync, keeps the newest Windows item above the running version, and hands it to
 * OfferAsync. OfferAsync asks the user on the UI thread, downloads the installer to the temp
 * folder, runs it, and restarts the app when it exits with 0. An interlocked flag lets only one
 * check, including the dialog and install it leads to, run at a time.
 */
using DesktopApp.Resources;
using NLog;
using Shared.Common.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;

namespace DesktopApp.Services
{
    /// <summary>
    /// One update in the feed: the newest item for Windows that is newer than the running app.
    /// </summary>
    public class UpdateInfo
    {
        public Version Version { get; set; }

        /// <summary>
        /// Absolute address of the installer, resolved against the feed address, so a relative
        /// enclosure url also works.
        /// </summary>
        public Uri InstallerUrl { get; set; }

        public string InstallerArguments { get; set; }

        /// <summary>
        /// A critical update: declining it ends the app.
        /// </summary>
        public bool Mandatory { get; set; }
    }

    /// <summary>
    /// Checks the update feed (an appcast: RSS items whose enclosure is the installer, with
    /// sparkle:version, sparkle:os, sparkle:criticalUpdate and sparkle:installerArguments) every
    /// AppConfig.CheckForUpdatesEveryMinutes. A newer version is offered; the installer is
    /// downloaded and run, and when it succeeds the app restarts into the new version.
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Attributes and elements are looked up under this exact namespace URI, so a feed must
        /// declare the same URI for its sparkle:* entries to be read.
        /// </summary>
        private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private static ILogger Logger => LogManager.GetCurrentClassLogger();

        private Timer _timer;
        /// <summary>
        /// 1 while a check is in progress and 0 otherwise; only changed through Interlocked.
        /// </summary>
        private int _checking;

        public static Updater Instance => Singleton<Updater>.Instance;

        /// <summary>
        /// The assembly version is what feed versions are compared against.
        /// </summary>
        public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version;

        public Task Start()
        {
            // A second Start while the timer exists does nothing, and a period of 0 leaves updates
            // off.
            if (_timer == null && AppConfig.CheckForUpdatesEveryMinutes > 0)
            {
                var period = TimeSpan.FromMinutes(AppConfig.CheckForUpdatesEveryMinutes);
                // The first check waits a minute, so it does not slow the start.
                _timer = new Timer(async _ => await CheckUpdates(), null, TimeSpan.FromMinutes(1), period);
            }

            return Task.CompletedTask;
        }

        public Task Stop()
        {
            // Disposing the timer stops future ticks; a check already running still completes.
            _timer?.Dispose();
            _timer = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// One check; a check already running makes this return at once.
        /// </summary>
        public async Task CheckUpdates()
        {
            // Exchange returns the previous value, so a 1 means another check is running. Because
            // the flag stays set while the dialog is open, timer ticks during that time are
            // skipped.
            if (Interlocked.Exchange(ref _checking, 1) == 1) return;
            try
            {
                var update = await ReadFeedAsync(new Uri(AppConfig.UpdateFeedUrl), CurrentVersion);
                if (update != null)
                {
                    await OfferAsync(update);
                }
            }
            catch (Exception ex)
            {
                // Network, XML and installer errors are only logged; the next timer tick tries
                // again.
                Logger.Warn(ex, "Update check failed");
            }
            finally
            {
                Interlocked.Exchange(ref _checking, 0);
            }
        }

        /// <summary>
        /// The newest Windows item newer than current, or null.
        /// </summary>
        public static async Task<UpdateInfo> ReadFeedAsync(Uri feed, Version current)
        {
            string xml;
            using (var client = new WebClient())
            {
                xml = await client.DownloadStringTaskAsync(feed);
            }

            // Items that ReadItem rejects become null and are dropped, along with versions not
            // above current; the highest version that remains is returned.
            return XDocument.Parse(xml).Descendants("item")
                .Select(item => ReadItem(item, feed))
                .Where(update => update != null && update.Version > current)
                .OrderByDescending(update => update.Version)
                .FirstOrDefault();
        }

        private static UpdateInfo ReadItem(XElement item, Uri feed)
        {
            var enclosure = item.Element("enclosure");
            // Casting a missing attribute to string gives null, which marks the item as unusable
            // below.
            var url = (string)enclosure?.Attribute("url");
            var os = (string)enclosure?.Attribute(Sparkle + "os");
            // The version comes from the enclosure attribute first and falls back to a
            // sparkle:version child element of the item.
            var version = (string)enclosure?.Attribute(Sparkle + "version") ?? (string)item.Element(Sparkle + "version");
            // An item is skipped when it has no url, its version does not parse, or it names an os
            // not starting with "windows"; an item with no os counts as Windows.
            if (url == null || !Version.TryParse(version, out var parsed)
                || (os != null && !os.StartsWith("windows", StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            // Mandatory holds when a sparkle:criticalUpdate element exists with any content, or
            // when the enclosure's attribute of that name is "true" in any case.
            return new UpdateInfo
            {
                Version = parsed,
                InstallerUrl = new Uri(feed, url),
                InstallerArguments = (string)enclosure.Attribute(Sparkle + "installerArguments") ?? string.Empty,
                Mandatory = item.Element(Sparkle + "criticalUpdate") != null
                    || string.Equals((string)enclosure.Attribute(Sparkle + "criticalUpdate"), "true", StringComparison.OrdinalIgnoreCase),
            };
        }

        private async Task OfferAsync(UpdateInfo update)
        {
            var message = (update.Mandatory ? LocalizationStrings.Updater_Message_MandatoryUpdate : string.Format(LocalizationStrings.Updater_Message_NewVersion, update.Version))
                + Environment.NewLine + LocalizationStrings.Updater_Message_UpdateNow;
            // The dialog runs on the UI thread; only a true result counts as acceptance, so
            // closing it returns false and means decline.
            var accepted = await Application.Current.Dispatcher.InvokeAsync(
                () => new MessageWindow(LocalizationStrings.Updater_Title_UpdateAvailable, message, true).ShowDialog() == true);
            if (!accepted)
            {
                // Declining a mandatory update ends the app; declining an optional one just waits
                // for the next check.
                if (update.Mandatory)
                {
                    App.Current.ShutdownApp();
                }
                return;
            }

            var installer = Path.Combine(Path.GetTempPath(), Path.GetFileName(update.InstallerUrl.LocalPath));
            using (var client = new WebClient())
            {
                await client.DownloadFileTaskAsync(update.InstallerUrl, installer);
            }

            // Waiting for the installer on a pool thread keeps the UI responsive while it runs.
            var exitCode = await Task.Run(() =>
            {
                using (var process = Process.Start(new ProcessStartInfo(installer, update.InstallerArguments) { UseShellExecute = true }))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            });

            // Only exit code 0 restarts the app; any other code is logged and the current version
            // keeps running.
            if (exitCode == 0)
            {
                App.Current.Restart();
            }
            else
            {
                Logger.Warn("Installer {0} ended with {1}", installer, exitCode);
            }
        }
    }
}
