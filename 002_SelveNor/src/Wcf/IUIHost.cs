/*
 * Shows and hides a UI that returns its native window; IUIOptions sets typed options.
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
