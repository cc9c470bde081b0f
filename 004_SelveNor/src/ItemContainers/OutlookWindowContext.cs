/*
 * Wraps an Outlook window COM object and runs named ribbon commands through its command bars. The
 * static ExecuteMso obtains the command bars from the accessor inside a disposable wrapper. It
 * returns false when none are available and true once the command has been issued.
 */
namespace SelveNor.ItemContainers
{
    internal class OutlookWindowContext : ComItemWrapper, IOutlookWindowContext
    {
        public OutlookWindowContext(object window)
          : base(window)
        { }

        public object ComWindow => ComItem;

        public static bool ExecuteMso(System.Func<Microsoft.Office.Core.CommandBars> barsAccessor, string command)
        {
            using (var bars = Wrap(barsAccessor))
            {
                var hBars = bars.ComItem;
                if (hBars == null) return false;
                
                hBars.ExecuteMso(command);
                return true;
            }
        }

        public bool ExecuteMso(string command)
        {
            return ExecuteMso(() => (Microsoft.Office.Core.CommandBars)((dynamic)ComWindow).CommandBars, command);
        }
    }
}
