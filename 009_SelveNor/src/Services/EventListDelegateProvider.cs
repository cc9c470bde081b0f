/*
 * Adapts an EventHandlerList to the delegate-list interface: handlers are combined and removed per
 * key, looked up by key, and released when the provider is disposed.
 */
using System;
using System.ComponentModel;
using SelveNor.Fta;

namespace SelveNor.Services
{
	internal sealed class EventListDelegateProvider : IDelegateListProvider, IDisposable
	{
		private readonly EventHandlerList list = new EventHandlerList();

		public Delegate this[ object key ]
		{
			get { return list[ key ]; }
		}

		public void Add( object key, Delegate value ) { list.AddHandler( key, value ); }

		public void Remove( object key, Delegate value ) { list.RemoveHandler( key, value ); }

		public void Dispose() { list.Dispose(); }
	}
}
