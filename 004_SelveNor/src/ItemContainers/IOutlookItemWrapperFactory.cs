using System;

namespace SelveNor.ItemContainers
{
    interface IOutlookItemWrapperFactory
    {
        /// <summary>
        /// Wrap the current active item in a context, as long as the context is supported.
        /// </summary>
        /// <param name="context">Method/Operation context</param>
        /// <param name="itemContext">Type of context expected or Either.</param>
        /// <returns>An optional object implementing IOutlookItemWrapper, or a null if currently not operating in any items or the item is not supported.</returns>
        IOutlookItemWrapper WrapFromContext(object context, OutlookItemContext itemContext);

        IOutlookItemWrapper WrapFromContext(IOutlookItemContext itemContext);

        /// <summary>
        /// Wrap any Outlook native COM item
        /// </summary>
        IOutlookItemWrapper WrapOutlookComObject(object comObject, bool autoRelease);

        /// <summary>
        /// Use IsComObjectSupported to test an object before passing it to WrapOutlookComObject.
        /// </summary>
        bool IsComObjectSupported(object comObject);
    }
}
