/*
 * Defines the contract for a skin element that can be given a set of child controls.
 */
using System.Windows.Forms;

namespace SelveNor.WinUI.Skins
{
    public interface IWinControlSkinElement
    {
        void SetChildren(params Control[] controls);
    }
}
