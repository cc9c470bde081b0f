/*
 * Event data naming the CommandKey of a command; only this assembly sets it.
 */
using System;

namespace SelveNor
{
	[Serializable]
	public class CommandEventArgs : EventArgs
	{
		public CommandKey CommandKey { get; internal set; }
	}
}
