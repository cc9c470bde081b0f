/*
 * Holds shared settings, sets the language and UI culture, and signals culture changes.
 */
using System;

namespace SelveNor.Settings
{
    public interface ISettingsLoader
    {
        SharedSettings Settings { get; set; }

        void SetLanguageId(string value, SharedSettings settings);
        event EventHandler CultureChanged;
        void SetUiCulture();
    }
}
