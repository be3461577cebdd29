/*
 * A single shared object that supplies tooltip text for bindings. The icon stores its hotkey
 * service here and calls UpdateTooltips each time it is shown, which raises change events for all
 * three tooltip properties so that bound controls read their values again.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Shared.Common.Services;

namespace QuickSearchUI
{
    public class TooltipsStrings : INotifyPropertyChanged
    {
        public static TooltipsStrings Instance { get; } = new TooltipsStrings();

        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public void UpdateTooltips()
        {
            OnPropertyChanged(nameof(IconTooltip));
            OnPropertyChanged(nameof(SettingsTooltip));
            OnPropertyChanged(nameof(QuillTooltip));
        }

        public IHotkeyService? HotkeyService { get; set; }

        /// <summary>
        /// Returns false and raises no event when the value is equal to the current one under the
        /// default comparer.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// A fixed text; unlike the other two tooltips, it does not come from the localization
        /// resources.
        /// </summary>
        public string IconTooltip => "Correct & Rephrase";

        /// <summary>
        /// Falls back to an empty string when the localized entry is null.
        /// </summary>
        public string SettingsTooltip => Resources.LocalizationStrings.TooltipIconSettings ?? string.Empty;
        
        public string QuillTooltip => Resources.LocalizationStrings.QUICK_SEARCH_TOOLTIP_CORRECT ?? string.Empty;
    }
}
