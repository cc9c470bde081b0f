using System.Runtime.InteropServices;
using System.ServiceModel;

namespace SelveNor
{
    /// <summary>
    /// Releasing of WCF and COM objects without letting their errors out.
    /// </summary>
    public static class WindowsUtilities
    {
        public static void DisposeCommunicationObject(ICommunicationObject communicationObject)
        {
            Utils.DisposeCommunicationObject(communicationObject);
        }

        public static void SafeReleaseComObject(object comObject)
        {
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                Utils.ExecuteAndLogError(() => Marshal.ReleaseComObject(comObject));
            }
        }

        /// <summary>Runs the closing action on the object (e.g. quitting an application) before releasing it.</summary>
        public static void SafeReleaseComObject(object comObject, Action<object> beforeRelease)
        {
            if (comObject != null)
                Utils.ExecuteAndLogError(() => beforeRelease(comObject));
            SafeReleaseComObject(comObject);
        }
    }
}
