namespace SelveNor
{
	/// <summary>
	/// The commands a row of the transfer list raises (see ViewOperationElement.CommandRequested).
	/// </summary>
	public enum CommandKey
	{
		Delete,
		SendMail
	}
}
