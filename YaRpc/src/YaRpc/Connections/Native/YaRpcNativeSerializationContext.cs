/*
 * Records objects already written through one YaRpcWriter together with each object's stream
 * position, so a serializer can look up the earlier position instead of writing the object again.
 * Objects are also kept in insertion order, which lets a rollback drop the newest entries when
 * output from some position onward is discarded.
 */
using System;
using System.Collections.Generic;
using YaRpc.Serialization;

namespace YaRpc.Connections.Native
{
    public class YaRpcNativeSerializationContext
    {
        private YaRpcConnectionNative _connection;
        private YaRpcWriter _writer;
        /// <summary>
        /// Created on the first AddBackReference; until then lookups return -1 and a rollback does
        /// nothing.
        /// </summary>
        private Dictionary<object, long> _objectToPosition;
        private object[] _objects;
        private int _objectsCount;

        public YaRpcNativeSerializationContext(YaRpcWriter writer, YaRpcConnectionNative connection)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            _writer = writer;
            _connection = connection;
        }

        public YaRpcConnectionNative Connection
        {
            get
            {
                return _connection;
            }
        }

        public YaRpcWriter Writer
        {
            get
            {
                return _writer;
            }
        }

        public void AddBackReference(object obj, long position)
        {
            if (_objectToPosition == null)
            {
                _objectToPosition = new Dictionary<object, long>();
                _objects = new object[7];
            }
            else if (_objectsCount == _objects.Length)
            {
                // Capacity grows 7, 15, 31 and so on, making room for the next object.
                Array.Resize(ref _objects, 2 * _objects.Length + 1);
            }
            // Add throws if an object that is equal to one already registered is added again.
            _objectToPosition.Add(obj, position);
            _objects[_objectsCount++] = obj;
        }

        public long GetBackReference(object obj)
        {
            long position;
            if (_objectToPosition != null && _objectToPosition.TryGetValue(obj, out position))
            {
                return position;
            }
            return -1;
        }

        public void RollbackBackreferences(long beyondPosition)
        {
            if (_objectToPosition == null)
            {
                return;
            }
            // Walks from newest to oldest and stops at the first entry below beyondPosition, which
            // relies on positions being added in non-decreasing order. For example, positions 10,
            // 20 and 30 with beyondPosition 20 drop 30 and 20 and keep 10.
            for (int i = _objectsCount - 1; i >= 0; i--)
            {
                object obj = _objects[i];
                long position;
                _objectToPosition.TryGetValue(obj, out position);
                if (position < beyondPosition)
                {
                    return;
                }
                _objectsCount--;
                _objects[i] = null;
                _objectToPosition.Remove(obj);
            }
        }
    }
}
