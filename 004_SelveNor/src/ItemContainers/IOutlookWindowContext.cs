namespace SelveNor.ItemContainers
{
    interface IOutlookWindowContext
    {
        /// <summary>
        /// ExecuteMso reports failure by returning false, so check the result.
        /// </summary>
        object ComWindow { get; }

        /// <summary>Sends a Microsoft Office specific command to the underlying host application that ignores the Outlook item e.g. AddMetric</summary>
        /// <param name="command">Command to execute e.g. AddMetric</param>
        /// <returns>True is exec was succesful or false if we could not reach the host or send the command.</returns>
        bool ExecuteMso(string command);
    }
}
