/*
 * Ribbon refresh plus the state ribbon callbacks read: the active item processor, per-option
 * enabled flags, change permissions and visibility overrides.
 */
using SelveNor.ActiveItemProcessing;

namespace SelveNor.OfficeRibbon
{
    interface IRibbonStructureLogic : IRibbonRefreshController
    {
        ActiveItemProcessor ActiveItemProcessor { get; }

        bool IsOptionEnabled(SecureOption option);

        bool AllowChangeSecureOptions { get; }

        bool AllowChangePrivateMessage { get; }

        bool? OverrideVisibilityExtendedRibbon { get; }

        bool HideManualOverrideAttachAll { get; }
    }
}
