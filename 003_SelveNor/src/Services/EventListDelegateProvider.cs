/*
 * Wraps an EventHandlerList so delegates can be stored, combined and removed by key. The indexer
 * returns the combined delegate for a key, or null when none is registered.
 */
using System;
using System.ComponentModel;

namespace SelveNor.Services {
	sealed class EventListDelegateProvider : IDelegateListProvider, IDisposable {
		private readonly EventHandlerList list = new EventHandlerList();

		public Delegate this[object key] {
			get {
				return this.list[key];
			}
		}

		public void Add(object key, Delegate value) {
			this.list.AddHandler(key, value);
		}

		public void Remove(object key, Delegate value) {
			this.list.RemoveHandler(key, value);
		}

		public void Dispose() {
			this.list.Dispose();
		}
	}

} // end of SelveNor.Services
