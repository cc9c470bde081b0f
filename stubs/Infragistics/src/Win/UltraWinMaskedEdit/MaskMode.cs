// Stand-in for Infragistics.Win.UltraWinMaskedEdit.MaskMode (Infragistics, commercial): how the editor's text
// is given out; the stand-in editors keep it as set.
namespace Infragistics.Win.UltraWinMaskedEdit
{
    public enum MaskMode
    {
        Raw,
        IncludeLiterals
    }
}
