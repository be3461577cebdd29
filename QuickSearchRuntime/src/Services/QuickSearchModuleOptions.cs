using QuickSearchCore;
using Shared.Common.Services;
using System;
using System.Threading;
using System.Windows.Threading;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// What the host hands quick search: its UI thread, its services and the Edge-alert window.
    /// </summary>
    public class QuickSearchModuleOptions
    {
        public Dispatcher Dispatcher { get; set; }

        public IQuickSearchHost QuickSearchHost { get; set; }

        public IHotkeyService HotkeyService { get; set; }

        public ILanguageDetectionService LanguageDetectionService { get; set; }

        public IQuickSearchScalingService ScalingService { get; set; }

        public IQuickSearchShellService ShellService { get; set; }

        public IQuickSearchUiConfig UiConfig { get; set; }

        /// <summary>
        /// Signalled when the app exits; background work stops then.
        /// </summary>
        public WaitHandle ShutdownHandle { get; set; }

        public Func<bool> IsEdgeAlertVisible { get; set; }

        public Action ShowEdgeAlert { get; set; }

        public Action HideEdgeAlert { get; set; }
    }
}
