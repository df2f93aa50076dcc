/*
 * Tracks chains of RPC calls as stacks, each a LinkedListEx of CallStackRecord nodes ordered from
 * the root call to the newest nested call. A call either starts a new stack through
 * CreateCallStack or goes on top of an existing one through PushCall, which requires its causal
 * call to be the current top. Each node is indexed twice: by its Guid with a direction bit
 * applied, and by its connection, so a single call can be found directly or all of a connection's
 * calls dropped at once. Removing a call below the top splits the calls above it into their own
 * list.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace YaRpc.InternalUtils
{
	/// <summary>
	/// Immutable pair of the connection a call travels on and the call's Guid, stored as the data
	/// of each stack node.
	/// </summary>
	internal class CallStackRecord
	{
		private Core.IYaRpcConnection _connection;
		private Guid _callGuid;

		internal CallStackRecord(Core.IYaRpcConnection connection, Guid callGuid)
		{
			_connection = connection;
			_callGuid = callGuid;
		}

		public Core.IYaRpcConnection Connection {  get { return _connection; } }
		public Guid CallGuid {  get { return _callGuid; } }
	}

	internal class CallStacks
	{
		/// <summary>
		/// Every registered call's node, keyed by its Guid with the direction bit applied, so the
		/// same Guid can be held once inbound and once outbound.
		/// </summary>
		private Dictionary<Guid, LinkedListItem<CallStackRecord>> _stackItems;
		/// <summary>
		/// Reverse index from a connection to its nodes; RemoveCall and RemoveAllCalls drop the
		/// entry when its last call goes.
		/// </summary>
		private Dictionary<Core.IYaRpcConnection, Set<LinkedListItem<CallStackRecord>>> _connections;

		public CallStacks()
		{
			_stackItems = new Dictionary<Guid, LinkedListItem<CallStackRecord>>();
			_connections = new Dictionary<Core.IYaRpcConnection, Set<LinkedListItem<CallStackRecord>>>();
		}

		/// <summary>
		/// The list and node are built before the duplicate check, so on CallAlreadyPresent they
		/// are discarded and neither index is touched.
		/// </summary>
		public CallStacksStatus CreateCallStack(bool outbound, Core.IYaRpcConnection connection, Guid callGuid)
		{
			var list = new LinkedListEx<CallStackRecord>();
			var record = new CallStackRecord(connection, callGuid);
			var item = list.Add(record);
			var key = SetMostSigBit(callGuid, outbound);
			if (_stackItems.ContainsKey(key))
				return CallStacksStatus.CallAlreadyPresent;

			_stackItems.Add(key, item);

			Set<LinkedListItem<CallStackRecord>> connItems;
			if (!_connections.TryGetValue(connection, out connItems))
			{
				connItems = new Set<LinkedListItem<CallStackRecord>>(3);
				_connections.Add(connection, connItems);
			}
			connItems.Add(item);

			return CallStacksStatus.Success;
		}

		public CallStacksStatus PushCall(
			bool outbound, Core.IYaRpcConnection connection, Guid callGuid,
			Core.IYaRpcConnection causalConnection, Guid causalCallGuid,
			out int depth)
		{
			depth = 0;
			// The causal call runs in the opposite direction to the new one, for example an
			// outbound call caused by an inbound call, so the lookup flips the direction flag.
			var key = SetMostSigBit(causalCallGuid, !outbound);
			LinkedListItem<CallStackRecord> causalItem;
			if (!_stackItems.TryGetValue(key, out causalItem))
				return CallStacksStatus.CausalCallNotFound;

			var list = causalItem.Owner;

			if (causalItem.Data.Connection != causalConnection)
				return CallStacksStatus.CausalCallConnectionMismatch;

			// A new call may only go on top of the stack; a causal call with calls already above
			// it is rejected.
			if (!causalItem.IsLastItem)
				return CallStacksStatus.CausalCallNotTopMost;

			var resKey = SetMostSigBit(callGuid, outbound);
			if (_stackItems.ContainsKey(resKey))
				return CallStacksStatus.CallAlreadyPresent;

			var record = new CallStackRecord(connection, callGuid);
			var item = list.Add(record);

			_stackItems.Add(resKey, item);
			
			Set<LinkedListItem<CallStackRecord>> connItems;
			if (!_connections.TryGetValue(connection, out connItems))
			{
				connItems = new Set<LinkedListItem<CallStackRecord>>(3);
				_connections.Add(connection, connItems);
			}
			connItems.Add(item);
			
			// Depth counts the whole stack including the root, so pushing onto a stack holding
			// only its root yields 2.
			depth = list.Count;

			return CallStacksStatus.Success;
		}

		/// <summary>
		/// Looks the call up as inbound and, if it is the top of its stack, walks back toward the
		/// root and returns the nearest call made on causalConnection, starting with the call
		/// itself.
		/// </summary>
		public CallStacksStatus GetCausalCallForConnection(
			Core.IYaRpcConnection connection, Guid callGuid,
			Core.IYaRpcConnection causalConnection, out Guid causalCallGuid)
		{
			var key = SetMostSigBit(callGuid, false);
			LinkedListItem<CallStackRecord> item;
			if (!_stackItems.TryGetValue(key, out item))
			{
				causalCallGuid = default(Guid);
				return CallStacksStatus.CallNotFound;
			}

			if (item.Data.Connection != connection)
			{
				causalCallGuid = default(Guid);
				return CallStacksStatus.CallConnectionMismatch;
			}

			if (!item.IsLastItem)
			{
				causalCallGuid = default(Guid);
				return CallStacksStatus.CallNotTopMost;
			}

			do {
				if (item.Data.Connection == causalConnection)
				{
					causalCallGuid = item.Data.CallGuid;
					return CallStacksStatus.Success;
				}
			} while ((item = item.Previous) != null);

			causalCallGuid = default(Guid);
			return CallStacksStatus.CausalCallNotFound;
		}
		
		public CallStacksStatus RemoveCall(bool outbound, Core.IYaRpcConnection connection, Guid callGuid)
		{
			var key = SetMostSigBit(callGuid, outbound);
			LinkedListItem<CallStackRecord> item;
			if (!_stackItems.TryGetValue(key, out item))
				return CallStacksStatus.CallNotFound;

			if (item.Data.Connection != connection)
				return CallStacksStatus.CallConnectionMismatch;

			var list = item.Owner;

			var connItems = _connections[connection];
			if (connItems.Count == 1)
			{
				_connections.Remove(connection);
			}
			else
			{
				connItems.Remove(item);
			}

			var result = CallStacksStatus.Success;
			
			// Splitting off the calls above first makes this item the tail, so removing it cannot
			// join the calls above onto those below; the split-off calls stay indexed.
			if (!item.IsLastItem)
			{
				list.Rend(item.Next);
				result = CallStacksStatus.SuccessStackRended;
			}
			
			_stackItems.Remove(key);

			list.RemoveItem(item);

			return result;
		}

		/// <summary>
		/// Drops every call on the connection, adding each Guid to callGuids when it is given;
		/// calls stacked above one of them are split off rather than removed.
		/// </summary>
		public CallStacksStatus RemoveAllCalls(Core.IYaRpcConnection connection, ICollection<Guid> callGuids)
		{
			Set<LinkedListItem<CallStackRecord>> items;
			if (!_connections.TryGetValue(connection, out items))
				return CallStacksStatus.ConnectionNotFound;

			_connections.Remove(connection);

			foreach (var item in items)
			{
				if (callGuids != null)
					callGuids.Add(item.Data.CallGuid);

				var list = item.Owner;
				if (!item.IsLastItem)
					list.Rend(item.Next);

				var key_outbound = SetMostSigBit(item.Data.CallGuid, true);
				LinkedListItem<CallStackRecord> foundItem;
				// The node's direction isn't stored, so the outbound key is accepted only if it
				// maps to this very node, since another call may hold that Guid outbound.
				if (_stackItems.TryGetValue(key_outbound, out foundItem) && foundItem == item)
				{
					_stackItems.Remove(key_outbound);
				}
				else
				{
					Debug.Assert(_stackItems[SetMostSigBit(item.Data.CallGuid, false)] == item,
						"The item should be either inbound or outbound.");
					var key = SetMostSigBit(item.Data.CallGuid, false);
					_stackItems.Remove(key);
				}
				list.RemoveItem(item);
			}
			
			return CallStacksStatus.Success;
		}

		public CallStacksStatus IsTopMostCall(bool outbound, Core.IYaRpcConnection connection, Guid callGuid, out bool isTopMost)
		{
			LinkedListItem<CallStackRecord> item;
			var key = SetMostSigBit(callGuid, outbound);

			if (!_stackItems.TryGetValue(key, out item))
			{
				isTopMost = false;
				return CallStacksStatus.CallNotFound;
			}
			if (item.Data.Connection != connection)
			{
				isTopMost = false;
				return CallStacksStatus.CallConnectionMismatch;
			}

			isTopMost = item.IsLastItem;
			return CallStacksStatus.Success;
		}

		/// <summary>
		/// Copying each dictionary into a new one sized from its contents releases capacity left
		/// from earlier growth.
		/// </summary>
		public void TrimExcess()
		{
			_stackItems = new Dictionary<Guid,LinkedListItem<CallStackRecord>>(_stackItems);
			_connections = new Dictionary<Core.IYaRpcConnection, Set<LinkedListItem<CallStackRecord>>>(_connections);
			foreach (var val in _connections.Values)
			{
				val.TrimExcess();
			}
		}


		/// <summary>
		/// Calls to this check are compiled only when DEBUG is defined.
		/// </summary>
		[Conditional("DEBUG")]
		private void DebugCheckConsitency()
		{
			foreach (var kv in _stackItems)
			{
				Debug.Assert(kv.Value.IsLinked, "The items should be linked");
			}
		}


		/// <summary>
		/// Overwrites the high bit of the first byte of the Guid's in-memory layout with the
		/// direction flag; the Guid is a by-value copy, so the caller's value is unchanged.
		/// </summary>
		private unsafe static Guid SetMostSigBit(Guid guid, bool value)
		{
			var ptr = (byte*)&guid;
			*ptr = (byte)((*ptr & 0x7F) | (value ? 0x80 : 0x00));
			return guid;
		}

		private unsafe static bool GetMostSigBit(Guid guid)
		{
			var ptr = (byte*)&guid;
			return 0x00 != (*ptr & 0x80);
		}
	}
}
