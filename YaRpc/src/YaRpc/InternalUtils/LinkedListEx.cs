/*
 * Doubly linked list that hands out its LinkedListItem nodes so callers can remove, move, swap or
 * insert around a node in constant time, as CallStacks does. Each node records the list that owns
 * it, and each public method taking a node checks that ownership first. Public methods wrap
 * private Internal routines that only relink nodes and adjust the count, and every change bumps a
 * counter that lets enumerators fail once the list changes under them. Rend cuts the list at a
 * node and moves that node and everything after it into a new list.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace YaRpc.InternalUtils
{
	internal class LinkedListEx<T> :
		ICollection<T>
	{
		private LinkedListItem<T> _firstItem;
		private LinkedListItem<T> _lastItem;
		private int _count;
		private uint _modificationCount;

		public LinkedListEx()
		{ }

		public LinkedListEx(IEnumerable<T> collection)
		{
			if (collection == null)
				throw new ArgumentNullException("collection");

			foreach (var item in collection)
				Add(item);
		}


		// ----- Internals -----

		private LinkedListItem<T> InternalAdd(LinkedListItem<T> item)
		{
			// Appends at the tail; in an empty list the item becomes both first and last. The
			// caller sets the owner beforehand.
			_modificationCount++;
			if (_count > 0)
			{
				item._previous = _lastItem;
				_lastItem._next = item;
				_lastItem = item;
			}
			else
			{
				_lastItem = item;
				_firstItem = item;
			}
			_count++;
			return item;
		}

		/// <summary>
		/// Links an unlinked item just before a node of this list; when before is the head, item
		/// becomes the new head.
		/// </summary>
		private LinkedListItem<T> InternalInsertBefore(LinkedListItem<T> item, LinkedListItem<T> before)
		{
			_modificationCount++;
			if (before != _firstItem)
			{
				var previous = before._previous;
				previous._next = item;
				item._previous = previous;
				before._previous = item;
				item._next = before;
			}
			else
			{
				_firstItem = item;
				item._next = before;
				before._previous = item;
			}
			_count++;
			return item;
		}

		/// <summary>
		/// Unlinks from the middle, tail, head or sole position and clears the item's links but
		/// keeps its owner and data, so MoveToEnd and SwapItems can relink it.
		/// </summary>
		private void InternalRemove(LinkedListItem<T> item)
		{
			_modificationCount++;
			if (item._previous != null)
			{
				if (item._next != null)
				{
					item._previous._next = item._next;
					item._next._previous = item._previous;
					item._previous = null;
					item._next = null;
				}
				else
				{
					_lastItem = item._previous;
					item._previous._next = null;
					item._previous = null;
				}
			}
			else if (item._next != null)
			{
				_firstItem = item._next;
				item._next._previous = null;
				item._next = null;
			}
			else
			{
				_firstItem = null;
				_lastItem = null;
				item._next = null;
				item._previous = null;
			}
			_count--;
		}

		/// <summary>
		/// Also rejects nodes already removed, because RemoveItem clears their owner.
		/// </summary>
		private void CheckItem(LinkedListItem<T> item, string name)
		{
			if (item == null)
				throw new ArgumentNullException(name);

			if (item._owner != this)
				throw new ArgumentException("The item does not belong to this instance.");
		}

		private void Initialize()
		{
			_firstItem = null;
			_lastItem = null;
			_count = 0;
		}


		// ----- Specific -----

		public LinkedListItem<T> Add(T data)
		{
			var item = new LinkedListItem<T>();
			item._data = data;
			item._owner = this;

			return InternalAdd(item);
		}

		public LinkedListItem<T> InsertBefore(T data, LinkedListItem<T> before)
		{
			CheckItem(before, "before");

			var item = new LinkedListItem<T>();
			item._data = data;
			item._owner = this;

			return InternalInsertBefore(item, before);
		}

		public bool Contains(T data)
		{
			return Find(data) != null;
		}

		public int Count { get { return _count; } }

		/// <summary>
		/// Clearing data and owner after unlinking keeps a detached node from being passed back to
		/// this list.
		/// </summary>
		public void RemoveItem(LinkedListItem<T> itemToRemove)
		{
			CheckItem(itemToRemove, "itemToRemove");

			InternalRemove(itemToRemove);
			
			itemToRemove._data = default(T);
			itemToRemove._owner = null;
		}

		/// <summary>
		/// Removes only the first node, searching from the head, whose data equals data.
		/// </summary>
		public bool Remove(T data)
		{
			var itemToRemove = Find(data);
			if (itemToRemove != null)
			{
				RemoveItem(itemToRemove);
				return true;
			}
			return false;
		}

		public LinkedListItem<T> Find(T data)
		{
			for (LinkedListItem<T> i = _firstItem; i != null; i = i._next)
			{
				if (Object.Equals(i.Data, data))
					return i;
			}
			return null;
		}

		/// <summary>
		/// Reorders the pair so itemA is not the tail and itemB isn't just before itemA. Adjacent
		/// nodes: B is moved before A. B is the tail: B goes before A, then A moves to the end.
		/// Otherwise B's successor is remembered, B goes before A and A goes before that successor.
		/// </summary>
		public void SwapItems(LinkedListItem<T> itemA, LinkedListItem<T> itemB)
		{
			CheckItem(itemA, "itemA");
			CheckItem(itemB, "itemB");

			if (itemA == itemB)
				return;

			if (itemB._next == itemA || itemA == _lastItem)
			{
				var tmp = itemB;
				itemB = itemA;
				itemA = tmp;
			}

			if (itemA._next == itemB)
			{
				InternalRemove(itemB);
				this.InternalInsertBefore(itemB, itemA);
			}
			else if (itemB == _lastItem)
			{
				InternalRemove(itemB);
				InternalInsertBefore(itemB, itemA);
				InternalRemove(itemA);
				InternalAdd(itemA);
			}
			else
			{
				var next = itemB._next;
				InternalRemove(itemB);
				InternalInsertBefore(itemB, itemA);
				InternalRemove(itemA);
				InternalInsertBefore(itemA, next);
			}
		}


		public LinkedListItem<T> FirstItem { get { return _firstItem; } }
		public LinkedListItem<T> LastItem { get { return _lastItem; } }

		/// <summary>
		/// Detaches nodes by clearing their owners, then resets head, tail and count.
		/// </summary>
		public void Clear()
		{
			_modificationCount++;
			for (LinkedListItem<T> item = _firstItem; item != null; item = item._next)
				item._owner = null;

			if (_count != 0)
				this.Initialize();
		}

		public void MoveToEnd(LinkedListItem<T> item)
		{
			CheckItem(item, "item");

			InternalRemove(item);
			InternalAdd(item);
		}

		/// <summary>
		/// For five nodes cut at the third, the returned list holds three, with owners updated, and
		/// this one keeps two with the second as tail; cutting at the head empties this list.
		/// </summary>
		public LinkedListEx<T> Rend(LinkedListItem<T> startItem)
		{
			CheckItem(startItem, "startItem");
			if (_count == 0)
				throw new InvalidOperationException("The list is empty");

			_modificationCount++;
			var newList = new LinkedListEx<T>();
			
			newList._firstItem = startItem;
			newList._lastItem = _lastItem;
			int newcount = 0;
			for (LinkedListItem<T> item = newList._firstItem; item != null; item = item._next)
			{
				newcount++;
				item._owner = newList;
			}
			newList._count = newcount;

			_count = _count - newcount;
			_lastItem = startItem._previous;
			if (_lastItem != null)
				_lastItem._next = null;
			else
				_firstItem = null;

			startItem._previous = null;

			return newList;
		}

		// ----- ICollection<T> -----

		int ICollection<T>.Count { get { return _count; } }

		void ICollection<T>.Add(T item)
		{
			this.Add(item);
		}

		bool ICollection<T>.Contains(T data)
		{
			return Find(data) != null;
		}

		bool ICollection<T>.IsReadOnly { get { return false; } }

		bool ICollection<T>.Remove(T data)
		{
			return this.Remove(data);
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			if (array == null)
				throw new ArgumentNullException("array");

			if (arrayIndex < 0)
				throw new ArgumentOutOfRangeException("arrayIndex", arrayIndex, "Index must be non-negative value.");

			// With four items and index 2, the array needs at least 6 elements.
			if (arrayIndex + _count > array.Length)
				throw new ArgumentOutOfRangeException("arrayIndex", arrayIndex, "The destination is too small.");

			for (LinkedListItem<T> item = _firstItem; item != null; item = item._next)
				array[arrayIndex++] = item._data;
		}

		// ----- IEnumerable<T> -----

		public IEnumerator<T> GetEnumerator()
		{
			return new LinkedListEnumerator(this);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return new LinkedListEnumerator(this);
		}

		/// <summary>
		/// Snapshots the owner's modification count and throws from MoveNext or Reset once the list
		/// has changed.
		/// </summary>
		private class LinkedListEnumerator :
			IEnumerator<T>
		{
			/// <summary>
			/// NOT_STARTED before the first MoveNext, RUNNING while on a node, FINISHED after
			/// passing the tail.
			/// </summary>
			private const int NOT_STARTED = -2;
			private const int FINISHED = -1;
			private const int RUNNING = 0;
			private int _state;
			private uint _modificationCount;
			private LinkedListEx<T> _owner;
			private LinkedListItem<T> _current;

			public LinkedListEnumerator(LinkedListEx<T> owner)
			{
				_owner = owner;
				_current = null;
				_modificationCount = owner._modificationCount;
				_state = NOT_STARTED;
			}

			public void Reset()
			{
				if (_modificationCount != _owner._modificationCount)
					throw new InvalidOperationException("LinkedListEx has been modified.");

				_current = null;
				_state = NOT_STARTED;
			}

			T IEnumerator<T>.Current
			{ get{
				if (_state != RUNNING)
					throw new InvalidOperationException("The enumeration didn't started or is already finished.");

				return _current._data;
			}}

			object System.Collections.IEnumerator.Current
			{ get{
				if (_state != RUNNING)
					throw new InvalidOperationException("The enumeration didn't started or is already finished.");

				return _current._data;
			}}

			public bool MoveNext()
			{
				if (_modificationCount != _owner._modificationCount)
					throw new InvalidOperationException("LinkedListEx has been modified.");

				if (_state == RUNNING)
				{
					_current = _current._next;
				}
				else if (_state == NOT_STARTED)
				{
					_current = _owner._firstItem;
					_state = RUNNING;
				}
				else
				{
					// Once finished, further calls keep returning false.
					return false;
				}

				if (_current != null)
				{
					return true;
				}
				else
				{
					_state = FINISHED;
					return false;
				}
			}

			void IDisposable.Dispose()
			{ }
		}
	}
}
