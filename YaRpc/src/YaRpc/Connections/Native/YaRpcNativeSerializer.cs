using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Threading;

using YaRpc.InternalUtils;
using YaRpc.Serialization;


// Base native YA-RPC serializer.


namespace YaRpc.Connections.Native
{
    /// <summary>
    ///   A helper class that provides native YA-RPC serialization routines.
    /// </summary>
    public static
    class YaRpcNativeSerializer
    {
        #region Serialization surrogate support.

        // A private read-only collection of serialization surrogates.
        // 
        private static readonly
        LinkedListEx<IYaRpcNativeSerializationSurrogate> _surrogates = new LinkedListEx<IYaRpcNativeSerializationSurrogate>();


        // A private cached array of surrogates.
        // The cached instance is reset to NULL when the surrogates collection is modified.
        // 
        private static IYaRpcNativeSerializationSurrogate[] _surrogatesAsArray = null;


        // A private cached read-only list-adapter over the array of surrogates.
        // The cached instance is reset to NULL when the surrogates collection is modified.
        // 
        private static ReadOnlyCollection<IYaRpcNativeSerializationSurrogate> _surrogatesAsReadOnly = null;


        /// <summary>
        ///   Registers a given serialization surrogate in the serializatin process.
        /// </summary>
        /// <param name="surrogate">
        ///   A serialization surrogate to add to registered ones.
        /// </param>
        /// <param name="insertBefore">
        ///   An optional reference to a previously registered serialization surrogate to insert
        ///   the newyl registered one in front of. If not specified (or <see langword="null" />),
        ///   the new surrogate will be appended to the end of a currently registered serializers
        ///   list (so that it is used last).
        /// </param>
        /// <returns>
        ///   The <see langword="true" /> value if the serialization surrogate was registered,
        ///   the <see langword="false" /> value if the instance was already registered.
        /// </returns>
        public static
        bool RegisterSerializationSurrogate(IYaRpcNativeSerializationSurrogate surrogate, IYaRpcNativeSerializationSurrogate insertBefore)
        {
            if (surrogate == null) throw new ArgumentNullException("surrogate");

            // All changes to the list and its caches happen under this lock. Readers take an
            // unlocked fast path through the cached fields.
            lock (_surrogates)
            {//check for a duplicating registration
                // Registering the same instance twice returns false and leaves the order
                // unchanged.
                if (_surrogates.Contains(surrogate)) return false;

                //locate the insertion position if any insertion was requested
                LinkedListItem<IYaRpcNativeSerializationSurrogate> anchor;
                if (insertBefore != null)
                {
                    anchor = _surrogates.Find(insertBefore);
                    
                    if (anchor == null)
                    {
                        // Thrown before any change, so the list and caches stay as they were.
                        throw new ArgumentException("The referenced serialization surrogate was not found (" + insertBefore + ").", "insertBefore");
                    }//end if (anchor == null)
                    
                    _surrogates.InsertBefore(surrogate, anchor);
                }
                else
                {//append to the end
                    _surrogates.Add(surrogate);
                }//end if (insertBefore == null)

                //cleanup caches
                Interlocked.Exchange(ref _surrogatesCount, _surrogates.Count);
                // Both caches are dropped together, since the read-only collection wraps the
                // cached array. The next reader rebuilds them from the list; arrays already handed
                // out stay unchanged.
                Interlocked.Exchange(ref _surrogatesAsArray,    null);
                Interlocked.Exchange(ref _surrogatesAsReadOnly, null);
            }//end lock (_surrogates)

            return true;
        }//end of RegisterSerializationSurrogate


        /// <summary>
        ///   Unregisters a given serialization surrogate from a static serialization process.
        /// </summary>
        /// <param name="surrogate">
        ///   A serialization surrogate to remove from registered ones.
        /// </param>
        /// <returns>
        ///   The <see langword="true" /> value if the instance was found and unregistered,
        ///   the <see langword="false" /> value otherwise.
        /// </returns>
        public static
        bool UnregisterSerializationSurrogate(IYaRpcNativeSerializationSurrogate surrogate)
        {
            if (surrogate == null) throw new ArgumentNullException("surrogate");

            lock (_surrogates)
            {
                bool removed = _surrogates.Remove(surrogate);

                if (removed)
                {//cleanup caches
                    Interlocked.Exchange(ref _surrogatesCount, _surrogates.Count);
                    Interlocked.Exchange(ref _surrogatesAsArray,    null);
                    Interlocked.Exchange(ref _surrogatesAsReadOnly, null);
                }//end if (removed)

                return removed;
            }//end lock (_surrogates)
        }//end of UnregisterSerializationSurrogate


        /// <summary>
        ///   Returns a list of currently registered serialization surrogates.
        /// </summary>
        /// <returns>
        ///   A read-only list of registered serialization surrogates.
        /// </returns>
        public static
        IList<IYaRpcNativeSerializationSurrogate> GetSurrogates()
        {
            ReadOnlyCollection<IYaRpcNativeSerializationSurrogate> surrogates;

            surrogates = _surrogatesAsReadOnly;

            // Fast path without the lock. A published collection never changes afterwards.
            if (surrogates != null) return surrogates;

            lock (_surrogates)
            {
                // Checked again under the lock because another thread may have built the
                // collection meanwhile.
                if (_surrogatesAsReadOnly == null)
                {//not cached
                    // An array already built by GetSurrogatesArray is reused, so both caches share
                    // one array.
                    if (_surrogatesAsArray == null)
                    {//no array built either
                        IYaRpcNativeSerializationSurrogate[] surrogatesArray = new IYaRpcNativeSerializationSurrogate[_surrogates.Count];

                        _surrogates.CopyTo(surrogatesArray, 0);

                        Interlocked.Exchange(ref _surrogatesAsArray, surrogatesArray);
                    }//end if (_surrogatesAsArray == null)

                    // ReadOnlyCollection wraps the array without copying, which is why the cached
                    // array must never be written to.
                    surrogates = new ReadOnlyCollection<IYaRpcNativeSerializationSurrogate>(_surrogatesAsArray);

                    Interlocked.Exchange(ref _surrogatesAsReadOnly, surrogates);
                }//end if (_surrogatesAsReadOnly == null)

                return _surrogatesAsReadOnly;
            }//end lock (_surrogates)
        }//end of GetSurrogates
        
        
        // Returns a cached array containing registered serialization surrogates.
        // Note: this array must not be modified by its recipients.
        //
        internal static
        IYaRpcNativeSerializationSurrogate[] GetSurrogatesArray()
        {
            IYaRpcNativeSerializationSurrogate[] surrogatesArray;

            surrogatesArray = _surrogatesAsArray;

            // Fast path without the lock. The array is published only after it is fully filled.
            if (surrogatesArray != null) return surrogatesArray;

            lock (_surrogates)
            {
                // Checked again under the lock because another thread may have built the array
                // meanwhile.
                if (_surrogatesAsArray == null)
                {
                    surrogatesArray = new IYaRpcNativeSerializationSurrogate[_surrogates.Count];

                    _surrogates.CopyTo(surrogatesArray, 0);

                    Interlocked.Exchange(ref _surrogatesAsArray, surrogatesArray);
                }//end if (_surrogatesAsArray == null)

                return _surrogatesAsArray;
            }//end lock (_surrogates)
        }//end of GetSurrogatesArray

        #endregion


        #region Serialization support.

        // A private field that holds an evaluated number of currently registered surrogates.
        // Used as a shortcut in surrogate serialization methods.
        // 
        private static int _surrogatesCount;


        /// <summary>
        ///   Serializes an object to a specified serialization context.
        /// </summary>
        /// <typeparam name="T">
        ///   Type of object to serialize.
        /// </typeparam>
        /// <param name="context">
        ///   A serialization context to serialize the object to.
        /// </param>
        /// <param name="obj">
        ///   An object to serialize.
        /// </param>
        /// <exception cref="T:System.ArgumentNullException">
        ///   The <paramref name="context" /> parameter evaluates to <see langword="null" />.
        /// </exception>
        /// <exception cref="T:YaRpc.Connections.Native.YaRpcNativeSerializationException">
        ///   The serializer is unable to serialize specified object.
        /// </exception>
        public static
        void Serialize<T>(YaRpcNativeSerializationContext context, T obj)
        {
            if (context == null) throw new ArgumentNullException("context");

            Type type = typeof(T);

            // The encoding follows typeof(T), not the runtime type. A boxed scalar passed as
            // Object gets TypeCode.Object and is not encoded as a scalar.
            SerializeInternal(context, type, obj, Type.GetTypeCode(type), skipSurrogates: false);
        }//end of Serialize


        /// <summary>
        ///   Serializes an object to a specified serialization context.
        /// </summary>
        /// <param name="context">
        ///   A serialization context to serialize the object to.
        /// </param>
        /// <param name="type">
        ///   Type of the <paramref name="obj" /> parameter.
        /// </param>
        /// <param name="obj">
        ///   An object to serialize.
        /// </param>
        /// <exception cref="T:System.ArgumentNullException">
        ///   One of two following conditions is satisfied:
        ///   <list type="bullet">
        ///     <item><description>
        ///       The <paramref name="context" /> parameter evaluates to <see langword="null" />.
        ///     </description></item>
        ///     <item><description>
        ///       The <paramref name="type" /> parameter evaluates to <see langword="null" />.
        ///     </description></item>
        ///   </list>
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        ///   The <paramref name="obj" /> is not a type of <paramref name="type" />.
        /// </exception>
        /// <exception cref="T:YaRpc.Connections.Native.YaRpcNativeSerializationException">
        ///   The serializer is unable to serialize specified object.
        /// </exception>
        public static
        void Serialize(YaRpcNativeSerializationContext context, Type type, Object obj)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (type    == null) throw new ArgumentNullException("type");

            // Requires an exact type match, so an instance of a derived class is rejected. A null
            // obj is accepted with any type and encoded as that type's null tag.
            if (obj != null && obj.GetType() != type)
            {
                throw new ArgumentException("The object supplied is of different type (expected '" + obj.GetType().FullName +
                                            "', was '" + type.FullName + "').");
            }//end if (obj != null && obj.GetType() != type)

            SerializeInternal(context, type, obj, Type.GetTypeCode(type), skipSurrogates: false);
        }//end of Serialize


        // Does the same things as Serialize but accepts the additional parameters:
        //   - typeCode defines the type code of the type parameter.
        //   - skipSurrogates defines whether registered serialization surrogates should be skipped.
        //
        internal static unsafe
        void SerializeInternal(YaRpcNativeSerializationContext context, Type type, Object obj, TypeCode typeCode, bool skipSurrogates)
        {
            //the context obviously has a writer, exporse it
            YaRpcWriter writer = context.Writer;
            //get current stream position
            YaRpcSmartStream stream = writer.Stream;
            // The start position is the rollback point, the origin of relative back-reference
            // offsets, and where a complex object's length field is patched.
            long position = stream.Write_Position;

            //everything further should be wrapped into try-catch in order to catch unexpected errors into exceptions
            try
            {
                #region Surrogates

                // _surrogatesCount is read without the lock as a quick test. skipSurrogates
                // bypasses this step and goes straight to the native encoding.
                if (_surrogatesCount != 0 && !skipSurrogates)
                {//there are serialization surrogates registered
                    // A published array is never modified; registration replaces it instead.
                    // Iteration therefore runs over a consistent snapshot even if the list changes
                    // meanwhile.
                    IYaRpcNativeSerializationSurrogate[] surrogates = _surrogatesAsArray;

                    if (surrogates == null)
                    {//the cache is empty
                        surrogates = GetSurrogatesArray();
                    }//end if (surrogates == null)

                    // Surrogates are tried in registration order, and the first returning true
                    // wins. insertBefore at registration controls this precedence.
                    foreach (IYaRpcNativeSerializationSurrogate surrogate in surrogates)
                    {//for each surrogate registered
                        if (surrogate.Serialize(context, type, obj))
                        {//this surrogate serialized the object
                            return;
                        }//end if (surrogate.Serialize(context, type, obj))
                    }//end foreach (surrogate in surrogates)

                    // A surrogate that returns false must leave the write position untouched,
                    // otherwise its bytes would precede the native encoding. This is checked once,
                    // after every surrogate has declined.
                    if (stream.Write_Position != position)
                    {//position changed, this is a failue
                        throw new YaRpcNativeSerializationException("Serialization failed, some serialization surrogate unexpectedly changed the stream write position (object '{0}', type '{1}', expected position {2}, actual position {3}).",
                            Utils.ObjectToString(obj), type.FullName, position, stream.Write_Position);
                    }//end if (stream.Write_Position != position)
                }//end if (_surrogatesCount != 0 && !skipSurrogates)

                #endregion

                if (obj != null)
                {//trivially handle constant lengths with single byte tags
                    //obviously do not check its length and just proceed checking its type
                    switch (typeCode)
                    {
                        //primitive scalar bool
                        case TypeCode.Boolean:  writer.Write((byte)8 ); writer.Write((Boolean )obj ); return;

                        //primitive scalars of 8 bits
                        case TypeCode.SByte :   writer.Write((byte)16); writer.Write((SByte   )obj ); return;
                        // Signed and unsigned types of one width share a tag, and the same holds
                        // for 16, 32 and 64 bits below. The reader must request the same type to
                        // get the signed or unsigned value back.
                        case TypeCode.Byte  :   writer.Write((byte)16); writer.Write((Byte    )obj ); return;

                        //primitive scalars of 16 bits
                        case TypeCode.Int16 :   writer.Write((byte)24); writer.Write((Int16   )obj ); return;
                        case TypeCode.UInt16:   writer.Write((byte)24); writer.Write((UInt16  )obj ); return;

                        //primitive scalar char
                        case TypeCode.Char  :   writer.Write((byte)96); writer.Write((Char    )obj ); return;

                        //primitive scalars of 32 bits
                        case TypeCode.Int32 :   writer.Write((byte)32); writer.Write((Int32   )obj ); return;
                        case TypeCode.UInt32:   writer.Write((byte)32); writer.Write((UInt32  )obj ); return;

                        //primitive scalars of 64 bits
                        case TypeCode.Int64 :   writer.Write((byte)40); writer.Write((Int64   )obj ); return;
                        case TypeCode.UInt64:   writer.Write((byte)40); writer.Write((UInt64  )obj ); return;

                        //primitive scalar single
                        case TypeCode.Single:   writer.Write((byte)48); writer.Write((Single  )obj ); return;
                        //primitive scalar double
                        case TypeCode.Double:   writer.Write((byte)56); writer.Write((Double  )obj ); return;
                        //complex primitive scalar decimal
                        case TypeCode.Decimal:  writer.Write((byte)64); writer.Write((Decimal )obj ); return;
                        //complex primitive scalar DateTime
                        case TypeCode.DateTime: writer.Write((byte)72); writer.Write((DateTime)obj ); return;

                        //string objects
                        case TypeCode.String:
                        {
                            string str = (string) obj;

                            // A string already written in this context is emitted as tag 0 plus a
                            // relative offset instead of its characters.
                            long pos = context.GetBackReference(str);

                            if (pos >= 0)
                            {//the value was found, this is a back reference
                                writer.Write((byte)0);
                                // The offset is relative to the current value's start (pos -
                                // position), so it is negative for an earlier value. A string
                                // first written at 100 and repeated at 250 gives -150. The reader
                                // adds the offset back to its own start position.
                                writer.     WriteZetCode(pos - position);
                            }//end if (pos >= 0)
                            else
                            {
                                //store the position
                                context.AddBackReference(str, position);
                                //write the STRING tag
                                writer.Write((byte)97);

                                //write the contents
                                fixed (char* pstr = str) writer.     WriteStringInternal(pstr, str.Length, true);
                            }//end if (pos < 0)
                        }//end case String
                        return;

                        //a complex object
                        case TypeCode.Object:
                        {
                            if (obj is IYaRpcNativeSerializable)
                            {//intrinsic YA-RPC serialization
                                IYaRpcNativeSerializable instance = (IYaRpcNativeSerializable) obj;

                                // An instance already written in this context is emitted as a back
                                // reference. Its position is registered before WriteTo runs, so a
                                // cycle that leads back to this object inside WriteTo can end in a
                                // back reference.
                                long pos = context.GetBackReference(instance);

                                if (pos >= 0)
                                {//the value was found, this is a back reference
                                    writer.Write((byte)0);
                                    writer.     WriteZetCode(pos - position);
                                    return;
                                }//end if (pos >= 0)

                                //store the position before writing the length
                                context.AddBackReference(instance, position);

                                //write the header with a temporary 0-length value
                                writer.Write((byte)104);
                                // Placeholder for the length. The real value is only known after
                                // WriteTo returns and is patched in below.
                                writer.Write((Int64)0);

                                //write the contents
                                instance.WriteTo(context);

                                // The end of the content. The length is derived from it, and the
                                // position is restored to it after patching.
                                long cpos = stream.Write_Position;

                                if (cpos < position + 1)
                                {
                                    throw new YaRpcNativeSerializationException("Serialization failed, the object decreased the stream write position (object '{0}', type '{1}').",
                                        Utils.ObjectToString(obj), type.FullName);
                                }//end if (cpos < position + 1)

                                //write the length, skip the tag byte and the length Int64
                                stream.Write_Position = position + 1;
                                // Overwrites the zero placeholder with the content length, leaving
                                // out the one-byte tag and the eight-byte Int64 length field.
                                // Example: an object starting at 100 whose content ends at 150
                                // gets 150 - 100 - 9 = 41. The value must stay an Int64 so it
                                // fills exactly the placeholder and matches ReadInt64 on the
                                // reading side.
                                writer.Write(cpos - position - 9);
                                //resore the stream position
                                stream.Write_Position = cpos;

                                return;
                            }//end if (obj is IYaRpcNativeSerializable)
                            else if (obj is Array)
                            {
                                Array array = (Array)obj;

                                //serialize arrays here
                                if (writer.WriteArrayInternal(array, 0, array.Length, type, context))
                                {
                                    return;
                                }//end if (writer.WriteArrayInternal(array, type, context))
                            }//end if (obj is Array)
                            else if (type == Utils.TYPE_GUID    )
                            {//GUID value
                                writer.Write((byte)88);
                                writer.Write((Guid)obj);
                                return;
                            }//end if (obj is Guid)
                            else if (type == Utils.TYPE_TIMESPAN)
                            {//complex primitive scalar TimeSpan
                                writer.Write((byte)80);
                                writer.Write((TimeSpan)obj);
                                return;
                            }//end if (obj is TimeSpan)
                        }//end case Object
                        // Arrays the writer declines and any other object types fall through to
                        // the failure exception after the try block.
                        break;
                    }//end switch (typeCode)
                }
                else
                {//trivially handle constant lengths with single byte tags for null values
                    // With no instance, the null tag is chosen from the declared type. Each one is
                    // the non-null tag plus 128, e.g. 136 for Boolean (8) and 225 for string (97).
                    switch (typeCode)
                    {
                        //primitive scalar bool
                        case TypeCode.Boolean:  writer.Write((byte)136); return;

                        //primitive scalars of 8 bits
                        case TypeCode.Byte  :
                        case TypeCode.SByte :   writer.Write((byte)144); return;

                        //primitive scalar char
                        case TypeCode.Char  :   writer.Write((byte)224); return;

                        //primitive scalars of 16 bits
                        case TypeCode.UInt16:
                        case TypeCode.Int16 :   writer.Write((byte)152); return;

                        //primitive scalars of 32 bits
                        case TypeCode.Int32 :
                        case TypeCode.UInt32:   writer.Write((byte)160); return;

                        //primitive scalars of 64 bits
                        case TypeCode.UInt64:
                        case TypeCode.Int64 :   writer.Write((byte)168); return;

                        //primitive scalar single
                        case TypeCode.Single:   writer.Write((byte)176); return;
                        //primitive scalar double
                        case TypeCode.Double:   writer.Write((byte)184); return;
                        //complex primitive scalar decimal
                        case TypeCode.Decimal:  writer.Write((byte)192); return;
                        //complex primitive scalar DateTime
                        case TypeCode.DateTime: writer.Write((byte)200); return;

                        //string objects
                        case TypeCode.String:   writer.Write((byte)225); return;

                        //complex objects
                        case TypeCode.Object:
                        {
                            // The declared type is tested with IsAssignableFrom because there is
                            // no instance to test with is.
                            if (Utils.TYPE_IYARPC_NATIVE_SERIALIZABLE.IsAssignableFrom(type))
                            {
                                writer.Write((byte)232);
                                return;
                            }//end if (obj is IYarpcNativeSerializable)
                            else if (type.IsArray)
                            {
                                //arrays are handled at another place
                                if (writer.WriteArrayInternal(null, 0, 0, type, context))
                                {
                                    return;
                                }//end if (writer.WriteArrayInternal(null, 0, 0, type, context))
                            }//end if (type.IsArray)
                            else if (type == Utils.TYPE_GUID)
                            {
                                writer.Write((byte)216);
                                return;
                            }//end if (type == Utils.TYPE_GUID)
                            else if (type == Utils.TYPE_TIMESPAN)
                            {
                                writer.Write((byte)208);
                                return;
                            }//end if (type == Utils.TYPE_TIMESPAN)
                        }//end case Object
                        break;
                    }//end switch (typeCode)
                }//end if (obj == null)
            }
            catch (Exception exc)
            {//rollback the position
                // Truncates everything written by this call, including nested values and the
                // complex-object placeholder.
                stream.Length = position;

                // Back references recorded from position onward would point into the truncated
                // bytes.
                context.RollbackBackreferences(position);

                // Serializer exceptions keep their original message; others are wrapped with the
                // object and type.
                if (exc is YaRpcNativeSerializationException)
                {//forward as is
                    throw;
                }//end if (exc is YaRpcNativeSerializationException)

                //throw a directed exception
                throw new YaRpcNativeSerializationException(exc, "Serialization failed for an uknown reason (object '{0}', type '{1}').",
                    Utils.ObjectToString(obj), type.FullName);
            }//end catch

            //report the failure
            throw new YaRpcNativeSerializationException("Serialization failed, neither native YA-RPC serializer nor any surrogate knows how to serialize the object (object '{0}', type '{1}').",
                Utils.ObjectToString(obj), type.FullName);
        }//end of SerializeInternal

        #endregion


        //*******************************************************************************************************************************************************************************


        #region Deserialization support.

        /// <summary>
        ///   Deserializes an object from a specified serialization context.
        /// </summary>
        /// <typeparam name="T">
        ///   Expected type of an object to deserialize.
        /// </typeparam>
        /// <param name="context">
        ///   A serialization context to deserialize the object from.
        /// </param>
        /// <exception cref="T:System.ArgumentNullException">
        ///   The <paramref name="context" /> parameter evaluates to <see langword="null" />.
        /// </exception>
        /// <exception cref="T:YaRpc.Connections.Native.YaRpcNativeSerializationException">
        ///   The serializer is unable to deserialize specified object.
        /// </exception>
        public static
        T Deserialize<T>(YaRpcNativeDeserializationContext context)
        {
            if (context == null) throw new ArgumentNullException("context");

            return (T) DeserializeInternal(context, typeof(T), skipSurrogates: false);
        }//end of Deserialize<T>


        /// <summary>
        ///   Deserializes an object from specified serialization context.
        /// </summary>
        /// <param name="context">
        ///   A serialization context to deserialize the object from.
        /// </param>
        /// <param name="type">
        ///   The expected type of an object to deserialize.
        /// </param>
        /// <exception cref="T:System.ArgumentNullException">
        ///   One of two following conditions is satisfied.
        ///   <list type="bullet">
        ///     <item><description>
        ///       The <paramref name="context" /> parameter evaluates to <see langword="null" />.
        ///     </description></item>
        ///     <item><description>
        ///       The <paramref name="type" /> parameter evaluates to <see langword="null" />.
        ///     </description></item>
        ///   </list>
        /// </exception>
        /// <exception cref="T:YaRpc.Connections.Native.YaRpcNativeSerializationException">
        ///   The serializer is unable to deserialize specified object.
        /// </exception>
        public static
        Object Deserialize(YaRpcNativeDeserializationContext context, Type type)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (type    == null) throw new ArgumentNullException("type");

            return DeserializeInternal(context, type, skipSurrogates: false);
        }//end of Deserialize


        internal static
        Object DeserializeInternal(YaRpcNativeDeserializationContext context, Type type, bool skipSurrogates)
        {
            Object obj = null;
            //the context obviously has a reader, exporse it
            YaRpcReader reader = context.Reader;
            //get current stream position
            YaRpcSmartStream stream = reader.Stream;
            long position = stream.Read_Position;

            #region Deserialization routine

            // Declared outside the try so the catch block can tell whether a read limit is still
            // pushed.
            bool hasLimit = false;

            //everything further should be wrapped into try-catch in order to catch unexpected errors into exceptions
            try
            {
                #region Surrogates

                if (_surrogatesCount != 0 && !skipSurrogates)
                {//there are serialization surrogates registered
                    IYaRpcNativeSerializationSurrogate[] surrogates = _surrogatesAsArray;

                    if (surrogates == null)
                    {//the cache is empty
                        surrogates = GetSurrogatesArray();
                    }//end if (surrogates == null)

                    // Same precedence as serialization: the first surrogate returning true
                    // supplies the value.
                    foreach (IYaRpcNativeSerializationSurrogate surrogate in surrogates)
                    {//for each surrogate registered
                        if (surrogate.Deserialize(context, type, out obj))
                        {//this surrogate deserialized the object
                            return obj;
                        }//end if (surrogate.Deserialize(context, type, out obj))
                    }//end foreach (surrogate in surrogates)

                    // A surrogate that declines must not consume input, or the native reader would
                    // start in the wrong place.
                    if (stream.Read_Position != position)
                    {//position changed, this is a failue
                        throw new YaRpcNativeSerializationException("Deserialization failed, some serialization surrogate unexpectedly changed the stream read position (type '{0}', expected position {1}, actual position {2}).",
                            type.FullName, position, stream.Read_Position);
                    }//end if (stream.Read_Position != position)
                }//end if (_surrogatesCount != 0 && !skipSurrogates)

                #endregion

                //required to report wrong back-references.
                Type   backRefType = null;
                //required to skip back-reference sizes on succeeded deserialization.
                long backRefFollower = -1;
                //assume nothing was done
                bool done = false;

                while (true)
                {//iterate for back-reference loopback
                    byte signature = reader.ReadByte();
                    // Tags are laid out as kind << 3 | addressing mode, with bit 7 marking a null
                    // value. Mode 0 is used by fixed-size scalars, complex objects and back
                    // references. A non-zero mode is used by strings and arrays; for example, the
                    // string tag 97 is 12 << 3 | 1, next to char 96 = 12 << 3.
                    byte adddressingMode = (byte)(signature & 7);

                    // This serializer never registers a null value as a back-reference target, so
                    // a null-tagged signature reached through a back reference is rejected.
                    if ((signature & 128) != 0 && backRefFollower >= 0)
                    {//the object that has been back-referenced turned out to be null if back-reference contained NULL bit in its tag
                        throw ThrowHelper.NativeSerializer_BackRefToNullObject(type, position, signature, stream.Read_Position - 1);
                    }//end if ((signature & 128) != 0 && backRefFollower >= 0)

                    if (adddressingMode != 0)
                    {//strings and arrays
                        if (type == Utils.TYPE_STRING)
                        {
                            // Only the string tag 97 and the null string tag 225 are accepted. Any
                            // other tag leaves done false.
                            if (signature == 97)
                            {//a regular string
                                obj  = reader.ReadString();

                                if (obj == null)
                                {//this should never happen
                                    throw ThrowHelper.NativeSerializer_LengthNegative(type, position, signature);
                                }//end if (obj == null)

                                //immediately mark the position to be able to back-reference it
                                context.AddBackReference(position, obj);
                                done = true;
                            }//end if (signature == 97)
                            else if (signature == 225)
                            {//a null string
                                obj = null; done = true;
                            }//end if (signature == 225)
                        }//end if (type == Utils.TYPE_STRING)
                        else
                        {//anything else, presumable an array
                            Array array = null;

                            // A result below -1 means no array was read. done stays false and the
                            // generic failure below is thrown.
                            if (reader.ReadArrayInternal(ref array, 0, type, context, signature) >= -1)
                            {//an array was deserialized
                                obj = array; done = true;
                            }//end if (reader.ReadArrayInternal(ref array, 0, type, context, signature) >= -1)
                        }//end if (type != Utils.TYPE_STRING)
                    }
                    else
                    {
                        // Shifting keeps the null bit, so a null kind is the plain kind plus 16.
                        // The null Int32 tag 160 gives 20, while the Int32 tag 32 gives 4.
                        switch (signature >> 3)
                        {
                            case 0:
                            {//a back-reference
                                if (backRefFollower >= 0)
                                {//back-references to back-references are forbidden
                                    throw new YaRpcNativeSerializationException("Deserialization failed, back-references to back-references are not supported (type '{0}', position {1}, back-ref {2}, signature 0x{3:X}).",
                                        type.FullName, position, stream.Read_Position - 1 - position, signature);
                                }//end if (backRefFollower >= 0)

                                // Inverse of the writer's relative offset. A back reference read
                                // at 250 with offset -150 points to the value stored at 100.
                                long backRefPosition = position + reader.ReadZetCodeAsInt64();

                                obj = context.GetBackReference(backRefPosition);

                                if (obj == null)
                                {
                                    throw ThrowHelper.NativeSerializer_BackRefNotFound(type, position, signature, backRefPosition);
                                }//end if (obj == null)

                                backRefType = obj.GetType();

                                // A cached object that already fits the requested type is returned
                                // as is. The read position is already past the offset, so nothing
                                // needs restoring.
                                if (backRefType == type || type.IsAssignableFrom(backRefType))
                                {//the back-referenced object is compatible
                                    return obj;
                                }//end if (backRefType is compatible)

                                //remember where to continue and read the back-referenced object again
                                backRefFollower = stream.Read_Position;
                                // Otherwise the original encoding is decoded again as the
                                // requested type. backRefFollower remembers where the reference
                                // ended, and the loop continues at the target's tag.
                                stream.Read_Position = backRefPosition;
                            }//end case back-reference
                            // Loops back to read the target's signature. A second back reference
                            // found there is rejected above, so at most two passes run.
                            continue;

                            case 1:
                            {//boolean
                                if (type == Utils.TYPE_BOOLEAN)
                                {
                                    done = true; obj = reader.ReadBoolean();
                                }//end if (type == Utils.TYPE_BOOLEAN)
                            }//end case boolean
                            break;

                            case 2:
                            {//8 bits
                                if (type == Utils.TYPE_BYTE)
                                {
                                    done = true; obj = reader.ReadByte();
                                }//end if (type == Utils.TYPE_BYTE)
                                else if (type == Utils.TYPE_SBYTE)
                                {
                                    done = true; obj = reader.ReadSByte();
                                }//end if (type == Utils.TYPE_SBYTE)
                            }//end case 8 bits
                            break;

                            case 3:
                            {//16 bits
                                if (type == Utils.TYPE_INT16)
                                {
                                    done = true; obj = reader.ReadInt16();
                                }//end if (type == Utils.TYPE_INT16)
                                else if (type == Utils.TYPE_UINT16)
                                {
                                    done = true; obj = reader.ReadUInt16();
                                }//end if (type == Utils.TYPE_UINT16)
                            }//end case 16 bits
                            break;

                            case 4:
                            {//32 bits
                                if (type == Utils.TYPE_INT32)
                                {
                                    done = true; obj = reader.ReadInt32();
                                }//end if (type == Utils.TYPE_INT32)
                                else if (type == Utils.TYPE_UINT32)
                                {
                                    done = true; obj = reader.ReadUInt32();
                                }//end if (type == Utils.TYPE_UINT32)
                            }//end case 32 bits
                            break;

                            case 5:
                            {//64 bits
                                if (type == Utils.TYPE_INT64)
                                {
                                    done = true; obj = reader.ReadInt64();
                                }//end if (type == Utils.TYPE_INT64)
                                else if (type == Utils.TYPE_UINT64)
                                {
                                    done = true; obj = reader.ReadUInt64();
                                }//end if (type == Utils.TYPE_UINT64)
                            }//end case 64 bits
                            break;

                            case 6:
                            {//single
                                if (type == Utils.TYPE_SINGLE)
                                {
                                    done = true; obj = reader.ReadSingle();
                                }//end if (type == Utils.TYPE_SINGLE)
                            }//end case single
                            break;

                            case 7:
                            {//double
                                if (type == Utils.TYPE_DOUBLE)
                                {
                                    done = true; obj = reader.ReadDouble();
                                }//end if (type == Utils.TYPE_DOUBLE)
                            }//end case double
                            break;

                            case 8:
                            {//decimal
                                if (type == Utils.TYPE_DECIMAL)
                                {
                                    done = true; obj = reader.ReadDecimal();
                                }//end if (type == Utils.TYPE_DECIMAL)
                            }//end case decimal
                            break;

                            case 9:
                            {//DateTime
                                if (type == Utils.TYPE_DATETIME)
                                {
                                    done = true; obj = reader.ReadDateTime();
                                }//end if (type == Utils.TYPE_DATETIME)
                            }//end case DateTime
                            break;

                            case 10:
                            {//TimeSpan
                                if (type == Utils.TYPE_TIMESPAN)
                                {
                                    done = true; obj = reader.ReadTimeSpan();
                                }//end if (type == Utils.TYPE_TIMESPAN)
                            }//end case TimeSpan
                            break;

                            case 11:
                            {//Guid
                                if (type == Utils.TYPE_GUID)
                                {
                                    done = true; obj = reader.ReadGuid();
                                }//end if (type == Utils.TYPE_GUID)
                            }//end case Guid
                            break;

                            case 12:
                            {//char
                                if (type == Utils.TYPE_CHAR)
                                {
                                    done = true; obj = reader.ReadChar();
                                }//end if (type == Utils.TYPE_CHAR)
                            }//end case char
                            break;

                            case 13:
                            {//complex intrinsic YA-RPC object
                                // The cached type is tested first because only types that passed
                                // the IsAssignableFrom test are ever cached.
                                if (context._cachedCtorInfoType == type || Utils.TYPE_IYARPC_NATIVE_SERIALIZABLE.IsAssignableFrom(type))
                                {
                                    // A complex object reached through a back reference with an
                                    // incompatible type is not built again, because that would
                                    // create a second instance for one stored object.
                                    if (backRefFollower >= 0)
                                    {//back-referenced complex object has incompatible type
                                        throw new YaRpcNativeSerializationException("Deserialization failed, the back-referenced complex object has incompatible type (requested type '{0}', back-ref object type '{1}', position {2}, back-ref {3}, signature 0x{4:X}).",
                                            type.FullName, backRefType.FullName, position, stream.Read_Position - 1 - position, signature);
                                    }//end if (backRefFollower >= 0)

                                    ConstructorInfo ctorInfo;
                                    // The context keeps only the last type and its constructor, so
                                    // a run of objects of one type skips the reflection lookup.
                                    if (context._cachedCtorInfoType == type)
                                    {// use cached constructor info
                                        ctorInfo = context._cachedCtorInfo;
                                    }//end if (context._cachedCtorInfoType == type)
                                    else
                                    {
                                        // Type.EmptyTypes finds only a public instance constructor
                                        // without parameters; types lacking one cannot be
                                        // deserialized here.
                                        ctorInfo = type.GetConstructor(Type.EmptyTypes);

                                        if (ctorInfo == null)
                                        {//there are no empty constructors available, what a heck?
                                            throw new YaRpcNativeSerializationException("Deserialization failed, the type implementing IYaRpcNativeSerializable has no public parameter-less constructor (type '{0}', position {1}, signature 0x{2:X}).",
                                                type.FullName, position, signature);
                                        }//end if (ctorInfo == null)

                                        context._cachedCtorInfoType = type;
                                        context._cachedCtorInfo     = ctorInfo;
                                    }//end if (context._cachedCtorInfoType != type)

                                    // The instance is created before its length is read, so a
                                    // construction failure happens with the stream still at the
                                    // length field.
                                    IYaRpcNativeSerializable instance = (IYaRpcNativeSerializable) ctorInfo.Invoke(null);

                                    //read the length now
                                    long length = reader.ReadInt64();

                                    // A negative length would place the end limit before the
                                    // content start.
                                    if (length < 0)
                                    {//negative lengths are forbidden
                                        throw ThrowHelper.NativeSerializer_LengthNegative(type, position, signature);
                                    }//end if (length < 0)

                                    long limit = stream.Read_Position;
                                    // The limit confines ReadFrom to the declared length. Example:
                                    // tag at 100 and length at 101..108 give limit 109, so with
                                    // length 41 reading stops at 150.
                                    stream.Read_PushLimit(limit, limit + length);
                                    // Tells the catch block that a limit is active and must be
                                    // popped if anything below throws.
                                    hasLimit = true;

                                    //immediately mark the position to be able to back-reference it
                                    context.AddBackReference(position, instance);
                                    //deserialize the object
                                    instance.ReadFrom(context);

                                    // hasLimit is cleared before popping so the catch block never
                                    // pops the same limit twice. The position is then set to limit
                                    // + length, which skips any bytes ReadFrom left unread.
                                    hasLimit = false; stream.Read_PopLimit();
                                    //skip specified number of bytes
                                    stream.Read_Position = limit + length;

                                    done = true; obj = instance;
                                }//end if (type is serializable)
                            }//end case complex
                            break;

                            case 17:
                            {//null boolean
                                if (type == Utils.TYPE_BOOLEAN)
                                {
                                    // A null-tagged scalar decodes to the zero or default value,
                                    // since the requested value type cannot hold null.
                                    done = true; obj = false;
                                }//end if (type == Utils.TYPE_BOOLEAN)
                            }//end case null boolean
                            break;

                            case 18:
                            {//null 8 bits
                                if (type == Utils.TYPE_BYTE)
                                {
                                    done = true; obj = (Byte)0 ;
                                }//end if (type == Utils.TYPE_BYTE)
                                else if (type == Utils.TYPE_SBYTE)
                                {
                                    done = true; obj = (SByte)0;
                                }//end if (type == Utils.TYPE_SBYTE)
                            }//end case null 8 bits
                            break;

                            case 19:
                            {//null 16 bits
                                if (type == Utils.TYPE_INT16)
                                {
                                    done = true; obj = (Int16 )0;
                                }//end if (type == Utils.TYPE_INT16)
                                else if (type == Utils.TYPE_UINT16)
                                {
                                    done = true; obj = (UInt16)0;
                                }//end if (type == Utils.TYPE_UINT16)
                            }//end case null 16 bits
                            break;

                            case 20:
                            {//null 32 bits
                                if (type == Utils.TYPE_INT32)
                                {
                                    done = true; obj = (Int32 )0;
                                }//end if (type == Utils.TYPE_INT32)
                                else if (type == Utils.TYPE_UINT32)
                                {
                                    done = true; obj = (UInt32)0;
                                }//end if (type == Utils.TYPE_UINT32)
                            }//end case null 32 bits
                            break;

                            case 21:
                            {//null 64 bits
                                if (type == Utils.TYPE_INT64)
                                {
                                    done = true; obj = (Int64 )0;
                                }//end if (type == Utils.TYPE_INT64)
                                else if (type == Utils.TYPE_UINT64)
                                {
                                    done = true; obj = (UInt64)0;
                                }//end if (type == Utils.TYPE_UINT64)
                            }//end case null 64 bits
                            break;

                            case 22:
                            {//null single
                                if (type == Utils.TYPE_SINGLE)
                                {
                                    done = true; obj = (Single)0;
                                }//end if (type == Utils.TYPE_SINGLE)
                            }//end case null single
                            break;

                            case 23:
                            {//null double
                                if (type == Utils.TYPE_DOUBLE)
                                {
                                    done = true; obj = (Double)0;
                                }//end if (type == Utils.TYPE_DOUBLE)
                            }//end case null double
                            break;

                            case 24:
                            {//null decimal
                                if (type == Utils.TYPE_DECIMAL)
                                {
                                    done = true; obj = (Decimal)0;
                                }//end if (type == Utils.TYPE_DECIMAL)
                            }//end case null decimal
                            break;

                            case 25:
                            {//null DateTime
                                if (type == Utils.TYPE_DATETIME)
                                {
                                    done = true; obj = default(DateTime);
                                }//end if (type == Utils.TYPE_DATETIME)
                            }//end case null DateTime
                            break;

                            case 26:
                            {//null TimeSpan
                                if (type == Utils.TYPE_TIMESPAN)
                                {
                                    done = true; obj = default(TimeSpan);
                                }//end if (type == Utils.TYPE_TIMESPAN)
                            }//end case null TimeSpan
                            break;

                            case 27:
                            {//null Guid
                                if (type == Utils.TYPE_GUID)
                                {
                                    done = true; obj = default(Guid);
                                }//end if (type == Utils.TYPE_GUID)
                            }//end case null Guid
                            break;

                            case 28:
                            {//null char
                                if (type == Utils.TYPE_CHAR)
                                {
                                    done = true; obj = '\0';
                                }//end if (type == Utils.TYPE_CHAR)
                            }//end case null char
                            break;

                            case 29:
                            {//null complex intrinsic YA-RPC object
                                if (Utils.TYPE_IYARPC_NATIVE_SERIALIZABLE.IsAssignableFrom(type))
                                {
                                    // A null complex object decodes to null, but only for a type
                                    // that implements IYaRpcNativeSerializable.
                                    done = true; obj = null;
                                }//end if (Utils.TYPE_IYARPC_NATIVE_SERIALIZABLE.IsAssignableFrom(type))
                            }//end case null complex
                            break;
                        }//end switch (signature >> 3)
                    }//end if (adddressingMode == 0)

                    // Also reached when the tag is valid but names a different type than
                    // requested, e.g. an Int32 tag read as Int64, or a byte tag read as Int32.
                    if (!done)
                    {//this means during switch-case no action was performed
                        throw new YaRpcNativeSerializationException("Deserialization failed, neither native YA-RPC serializer nor any surrogate knows how to deserialize the object (type '{0}', position {1}, signature 0x{2:X}).",
                            type.FullName, position, signature);
                    }//end if (!done)

                    //this is either just complex intrinsic that is finished successfully
                    //or back-reference pointing to it and back-reference handling was arready performed
                    if (backRefFollower >= 0)
                    {//this was a back-referenced object, skip the back-reference
                        // After decoding through a back reference, reading resumes right after the
                        // reference, not after the target's bytes.
                        stream.Read_Position = backRefFollower;
                    }//end if (backRefFollower >= 0)

                    // Leaves the loop after one value. Only a back reference to an incompatible
                    // type makes it run again.
                    break;//the try-loop
                    //--------------^
                }//end while (for back-refernece loopback)
            }
            catch (Exception exc)
            {//rollback the position
                // Pops the limit pushed for a complex object only if it is still active. An inner
                // call pops its own limit in its own catch.
                if (hasLimit) stream.Read_PopLimit();

                // Restores the read position to the value's start, so a failed call leaves the
                // stream where it began.
                stream.Read_Position = position;

                // Back references recorded from position onward would point at data that was not
                // fully read.
                context.RollbackBackreferences(position);

                // Serializer exceptions pass through unchanged; anything else is wrapped with the
                // type and position.
                if (exc is YaRpcNativeSerializationException)
                {//forward as is
                    throw;
                }//end if (exc is YaRpcNativeSerializationException)

                //wrap into a directed exception
                throw new YaRpcNativeSerializationException(exc, "Deserialization failed for an unknown reason (type '{0}', position {1}).",
                    type.FullName, position);
            }//end catch
            #endregion

            //done
            return obj;
        }//end of DeserializeInternal

        #endregion
    }//end of class YaRpcNativeSerializer
}//end of namespace YaRpc.Connections.Native
