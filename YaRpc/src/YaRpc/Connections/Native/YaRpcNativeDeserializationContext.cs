/*
 * Carries the state of one native deserialization run. It holds the reader and the connection, and
 * a table from stream position to the object already built there, so that later back-references
 * resolve to that object. It also has a slot for a cached constructor. The positions are kept as
 * well in the order they were added, so RollbackBackreferences can drop every entry at or past a
 * given position.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using YaRpc.Serialization;

namespace YaRpc.Connections.Native
{
    public class YaRpcNativeDeserializationContext
    {
        private YaRpcConnectionNative _connection;
        private YaRpcReader _reader;
        private Dictionary<long, object> _positionToObject;
        private long[] _positions;
        private int _positionsCount;

        // The constructor of the IYaRpcNativeSerializable type read last (cached by YaRpcNativeSerializer).
        internal Type _cachedCtorInfoType;
        internal ConstructorInfo _cachedCtorInfo;

        public YaRpcNativeDeserializationContext(YaRpcReader reader, YaRpcConnectionNative connection)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            _reader = reader;
            _connection = connection;
        }

        public YaRpcConnectionNative Connection
        {
            get
            {
                return _connection;
            }
        }

        public YaRpcReader Reader
        {
            get
            {
                return _reader;
            }
        }

        public void AddBackReference(long position, object obj)
        {
            // The table and the positions list are created on first use, so a run with no
            // back-references allocates neither.
            if (_positionToObject == null)
            {
                _positionToObject = new Dictionary<long, object>();
                _positions = new long[7];
            }
            else if (_positionsCount == _positions.Length)
            {
                // Capacity grows 7, 15, 31, and so on: double plus one.
                Array.Resize(ref _positions, 2 * _positions.Length + 1);
            }
            // Indexer assignment replaces an object already at that position instead of throwing,
            // while the position is appended again to the list.
            _positionToObject[position] = obj;
            _positions[_positionsCount++] = position;
        }

        public object GetBackReference(long position)
        {
            object obj;
            if (_positionToObject != null && _positionToObject.TryGetValue(position, out obj))
            {
                return obj;
            }
            // An unknown position, or no table at all, gives null, which callers treat as not
            // found.
            return null;
        }

        public void RollbackBackreferences(long beyondPosition)
        {
            if (_positionToObject == null)
            {
                return;
            }
            // Walks from the newest entry back and stops at the first position below
            // beyondPosition, so it relies on positions being added in rising order; e.g.
            // positions 5, 9, 12 with beyondPosition 9 drop 12 and 9 and keep 5.
            for (int i = _positionsCount - 1; i >= 0; i--)
            {
                long position = _positions[i];
                if (position < beyondPosition)
                {
                    return;
                }
                _positionsCount--;
                _positionToObject.Remove(position);
            }
        }
    }
}
