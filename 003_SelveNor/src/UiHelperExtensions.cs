namespace SelveNor
{
    /// <summary>
    /// The <see cref="IUiHelper"/> calls made without a parent window.
    /// </summary>
    public static class UiHelperExtensions
    {
        public static void UiNotifyError(this IUiHelper helper, string message) => helper.UiNotifyError(null, message);

        public static void UiNotifyError(this IUiHelper helper, Exception ex) => helper.UiNotifyError(null, ex);

        public static void UiShowWarning(this IUiHelper helper, string message) => helper.UiShowWarning(null, message);
    }
}
