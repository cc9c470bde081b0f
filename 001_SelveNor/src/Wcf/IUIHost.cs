/*
 * Declares a host that shows a UI, returning its native window, and hides it, plus a setter for
 * typed options.
 */
namespace SelveNor.Wcf
{
    public interface IUIHost
    {
        NativeWindowInfo ShowUI(UIHostParameters parameters);

        void HideUI();

        object OptionHost { get; }

    }

    public interface IUIOptions<T>
    {
        void SetOptions(T options);
    }

}
