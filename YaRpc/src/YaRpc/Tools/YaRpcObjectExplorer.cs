/*
 * Uses reflection to find the methods of a type that carry YaRpcMethodAttribute and builds a
 * definition for each, holding its key, flags, input and output value definitions and, for
 * synchronous methods, a per-parameter descriptor. Each type is scanned once by CreateTypeRecord,
 * and the result is cached in a static dictionary by GetTypeRecord. A type that fails validation
 * is cached too, with an error message and no methods. The lookup methods rethrow that message as
 * a YaRpcException on every later query for the type. The public methods check their arguments and
 * then go through GetMethodDefinitionEx or GetTypeRecord.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using YaRpc.Core;
using YaRpc.InternalUtils;

namespace YaRpc.Tools
{
    /// <summary>
    /// Classifies each parameter of a synchronous method: Input for by-value, Output for out, and
    /// ByRef for ref, which is both read and written back; each member is a distinct bit.
    /// </summary>
    internal enum ParamDescriptor : byte
    {
        Input = 0x01,
        Output = 0x02,
        ByRef = 0x04
    }

    /// <summary>
    /// <para>Provides note-related tools for reflection-based YaRpc hosts.</para>
    /// </summary>
    public static class YaRpcObjectExplorer
    {
        /// <summary>
        /// After CreateTypeRecord returns, either ErrorMessage is set and Methods is null, or
        /// ErrorMessage is null and Methods maps each method key to its definition.
        /// </summary>
        internal class TypeRecord
        {
            public string ErrorMessage;
            public Dictionary<string, MethodDefinitionEx> Methods;
        }

        /// <summary>
        /// Shared by all threads and guarded by locking the dictionary itself; entries are never
        /// removed, so failed records stay cached and are never rescanned.
        /// </summary>
        private static Dictionary<Type, TypeRecord> _typeRecords = new Dictionary<Type, TypeRecord>();

        /// <summary>
        /// Any validation failure sets ErrorMessage and returns early; exceptions thrown inside the
        /// scan become ErrorMessage in the catch; in both cases the finally block nulls Methods and
        /// prefixes the type name.
        /// </summary>
        private static TypeRecord CreateTypeRecord(Type type)
        {
            if (Log.Enabled) Log.Enter("YaRpcObjectExplorer.CreateTypeRecord", "type={0}", type.FullName);
            var record = new TypeRecord();
            try
            {
                record.Methods = new Dictionary<string, MethodDefinitionEx>();
                // An attribute on both an interface method and its implementation, with default
                // keys, yields the same key twice and fails the whole type at the duplicate check.
                foreach (var method in GetAllMethods(type))
                {
                    bool attributeFound = false;
                    // inherit is true, so an attribute on an overridden base-class method also
                    // marks the override.
                    foreach (YaRpcMethodAttribute attribute in method.GetCustomAttributes(typeof(YaRpcMethodAttribute), true))
                    {
                        /*
                         * A whole lot of arguments validation
                         */
                        if (attributeFound)
                        {
                            // A second attribute on one method fails the whole type, not just that
                            // method.
                            record.ErrorMessage = string.Format("YaRpcMethodAttribute cannot be applied twice to a single method ('{0}').", method);
                            return record;
                        }
                        attributeFound = true;
                        YaRpcMethodFlags methodFlags = attribute.Flags;
                        List<ParamDescriptor> paramDescs = null;
                        var inputs = new List<YaRpcValueDefinition>();
                        var outputs = new List<YaRpcValueDefinition>();
                        var info = new MethodDefinitionEx();
                        info._methodInfo = method;
                        info._flags = methodFlags;
                        // Request flags are copied as declared, but the check below rejects
                        // NoExceptionThrowing for every attributed method.
                        info._requestFlags = attribute.RequesFlags;
                        if ((attribute.RequesFlags & YaRpcRequestFlags.NoExceptionThrowing) != 0)
                        {
                            record.ErrorMessage = string.Format("The NoExceptionThrowing flag cannot be used by methods marked with the YaRpcMethod attribute ('{0}').", method);
                            return record;
                        }

                        /*
                         * Handling synchronous and asynchronous methods
                         */
                        string methodKey;
                        // Synchronous path: the key defaults to the method name, the return value
                        // becomes the first output, and then each parameter is classified.
                        if ((methodFlags & YaRpcMethodFlags.Asynchronous) == 0)
                        {
                            // Primary, the method key
                            methodKey = attribute.MethodKey ?? method.Name;

                            // Secondary, return value
                            if (method.ReturnParameter != null)
                            {
                                Type returnType = method.ReturnType;
                                if (returnType != typeof(void))
                                {
                                    // The return value gets an empty name and comes before any ref
                                    // or out outputs, so outputs keep the order: return value,
                                    // then parameters in declaration order.
                                    outputs.Add(new YaRpcValueDefinition(returnType, string.Empty));
                                    info._hasReturnValue = true;
                                }
                            }

                            // Output params descriptors
                            paramDescs = new List<ParamDescriptor>();

                            // Tertiary, parameters
                            foreach (var param in method.GetParameters())
                            {
                                // Example: int Foo(string a, ref int b, out bool c) gives inputs
                                // [a, b], outputs ["", b, c], descriptors [Input, ByRef, Output],
                                // and sets both _hasReturnValue and _hasOutOnlyParams.
                                Type paramType = param.ParameterType;
                                if (paramType.IsByRef)
                                {
                                    // Strips the by-ref marker so the definition records Int32,
                                    // not Int32&.
                                    paramType = paramType.GetElementType();
                                    outputs.Add(new YaRpcValueDefinition(paramType, param.Name));
                                    // A by-ref parameter that is not out, including a C# in
                                    // parameter, is treated as ByRef and also added to the inputs.
                                    if (param.IsOut)
                                    {
                                        paramDescs.Add(ParamDescriptor.Output);
                                        info._hasOutOnlyParams = true;
                                    }
                                    else
                                    {
                                        paramDescs.Add(ParamDescriptor.ByRef);
                                        inputs.Add(new YaRpcValueDefinition(paramType, param.Name));
                                    }
                                }
                                else
                                {
                                    paramDescs.Add(ParamDescriptor.Input);
                                    inputs.Add(new YaRpcValueDefinition(paramType, param.Name));
                                }
                            }
                        }
                        else
                        {
                            // Asynchronous path: the key and the End method name come from the
                            // attribute when given; otherwise they are derived from a name that
                            // must start with "Begin".
                            methodKey = attribute.MethodKey;
                            string asyncEndMethod = attribute.AsyncEndMethod;
                            string originalName = method.Name;
                            if (methodKey == null || asyncEndMethod == null)
                            {
                                // Ordinal comparison, so "beginFetch" is rejected; when both the
                                // key and the End name are given, the method name is not checked
                                // at all.
                                if (!originalName.StartsWith("Begin", StringComparison.Ordinal))
                                {
                                    record.ErrorMessage = string.Format("If the custom method key or the custom asynchronous end method is not specified, the original name of the method must have the 'BeginXYZ' form ('{0}').", method);
                                    return record;
                                }
                            }
                            // Removes the five-character "Begin" prefix: BeginFetch yields key
                            // "Fetch" and End method "EndFetch".
                            if (methodKey == null)
                                methodKey = originalName.Substring(5);
                            if (asyncEndMethod == null)
                                asyncEndMethod = "End" + originalName.Substring(5);

                            // The return type must be exactly IAsyncResult; a type derived from it
                            // fails.
                            if (method.ReturnType != typeof(IAsyncResult))
                            {
                                record.ErrorMessage = string.Format("Asynchronous method must have IAsyncResult return type ('{0}').", method);
                                return record;
                            }
                            var paramsInfo = method.GetParameters();
                            // The trailing AsyncCallback and object parameters are required, and
                            // the loop below leaves them out of the inputs.
                            if (paramsInfo.Length < 2 || paramsInfo[paramsInfo.Length - 2].ParameterType != typeof(AsyncCallback) || paramsInfo[paramsInfo.Length - 1].ParameterType != typeof(object))
                            {
                                record.ErrorMessage = string.Format("The last two parameters of asynchronous method must have AsyncCallback and Object type, respectivelly ('{0}').", method);
                                return record;
                            }
                            // Only the leading parameters become inputs, in order, and none may be
                            // ref or out, because results come back through the End method.
                            for (int i = 0; i < paramsInfo.Length - 2; i++)
                            {
                                var paramInfo = paramsInfo[i];
                                var paramType = paramInfo.ParameterType;
                                if (paramType.IsByRef)
                                {
                                    record.ErrorMessage = string.Format("Asynchronous method must not have any out or by-ref arguments ('{0}').", method);
                                    return record;
                                }
                                inputs.Add(new YaRpcValueDefinition(paramType, paramInfo.Name));
                            }

                            // End method
                            MethodInfo endMethod = null;
                            try
                            {
                                // The lookup runs on the scanned type with public instance
                                // binding; overloads sharing the name raise
                                // AmbiguousMatchException, which becomes a type error.
                                endMethod = type.GetMethod(asyncEndMethod, BindingFlags.Public | BindingFlags.Instance);
                            }
                            catch (AmbiguousMatchException)
                            {
                                record.ErrorMessage = string.Format("More than one method found when looking for asynchronous end method (name '{0}').", asyncEndMethod);
                                return record;
                            }
                            if (endMethod == null)
                            {
                                record.ErrorMessage = string.Format("Asynchronous end method cannot be found (name '{0}').", asyncEndMethod);
                                return record;
                            }
                            info._endMethodInfo = endMethod;
                            var endParamsInfo = endMethod.GetParameters();
                            // The End method must take the IAsyncResult first; its own return
                            // value and out parameters form the outputs.
                            if (endParamsInfo.Length < 1 || endParamsInfo[0].ParameterType != typeof(IAsyncResult))
                            {
                                record.ErrorMessage = string.Format("Asynchronous end method must take IAsyncResult as a left-most input argument ('{0}').", endMethod);
                                return record;
                            }
                            if (endMethod.ReturnParameter != null)
                            {
                                Type returnType = endMethod.ReturnType;
                                if (returnType != typeof(void))
                                {
                                    outputs.Add(new YaRpcValueDefinition(returnType, string.Empty));
                                    info._hasReturnValue = true;
                                }
                            }
                            // Every End parameter after the first must be out; a ref parameter
                            // fails, because IsOut is false for it.
                            for (int i = 1; i < endParamsInfo.Length; i++)
                            {
                                var paramInfo = endParamsInfo[i];
                                var paramType = paramInfo.ParameterType;
                                if (!paramType.IsByRef || !paramInfo.IsOut)
                                {
                                    record.ErrorMessage = string.Format("Asynchronous end method can have only output arguments except the left-most argument ('{0}').", endMethod);
                                    return record;
                                }
                                // As on the synchronous path, the by-ref marker is stripped before
                                // recording the output type.
                                paramType = paramType.GetElementType();
                                outputs.Add(new YaRpcValueDefinition(paramType, paramInfo.Name));
                            }
                        }

                        info._methodKey = methodKey;
                        // Only the synchronous path creates paramDescs, so asynchronous
                        // definitions leave _paramDescs unassigned.
                        if (paramDescs != null)
                        {
                            // Empty lists map to shared empty constants instead of new arrays.
                            if (paramDescs.Count > 0)
                                info._paramDescs = paramDescs.ToArray();
                            else
                                info._paramDescs = Utils.EMPTY_PARAM_DESCRIPTOR_ARRAY;
                        }
                        info._inputsCount = inputs.Count;
                        if (info._inputsCount == 0)
                            info._inputs = Utils.EMPTY_VALUE_DEFINITION_ARRAY;
                        else
                            info._inputs = new System.Collections.ObjectModel.ReadOnlyCollection<YaRpcValueDefinition>(inputs.ToArray());
                        info._outputsCount = outputs.Count;
                        if (info._outputsCount == 0)
                            info._outputs = Utils.EMPTY_VALUE_DEFINITION_ARRAY;
                        else
                            info._outputs = new System.Collections.ObjectModel.ReadOnlyCollection<YaRpcValueDefinition>(outputs.ToArray());
                        // The dictionary uses the default string comparer, so keys differing only
                        // in case are distinct; a repeat throws, and the catch below turns it into
                        // the type's error.
                        if (record.Methods.ContainsKey(methodKey))
                        {
                            throw new YaRpcException("Two or more methods have the same method key ('{0}').", methodKey);
                        }
                        record.Methods.Add(methodKey, info);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; callers see it later as a YaRpcException
                // raised by the lookup methods.
                if (Log.Enabled) Log.Event("Exception occured (will be delegated to subsequent calls): {0}", ex);
                record.ErrorMessage = ex.Message;
            }
            finally
            {
                // Also runs after the early returns, giving for example "Cannot obtain remotable
                // interface information from type N.T: Asynchronous method must have IAsyncResult
                // return type (...)".
                if (record.ErrorMessage != null)
                {
                    record.Methods = null;
                    // Place a more understandable error message here
                    record.ErrorMessage = "Cannot obtain remotable interface information from type " + type.FullName + ": " + record.ErrorMessage;
                }
                if (Log.Enabled) Log.Exit("YaRpcObjectExplorer.CreateTypeRecord");
            }
            return record;
        }

        /// <summary>
        /// <para>Enumerates the public instance methods of the given type, followed by the public instance methods
        /// of every interface the type implements.</para>
        /// </summary>
        private static IEnumerable<MethodInfo> GetAllMethods(Type type)
        {
            // Get all methods of the type

            foreach (var info in type.GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                // GetMethods also returns public methods inherited from base classes.
                yield return info;
            }

            // Get all interfaces and iterate through their methods
            foreach (var inter in type.GetInterfaces())
            {
                // For an interface type, GetMethods does not include base-interface members, but
                // GetInterfaces does list those base interfaces, so they are still scanned here.
                foreach (var info in inter.GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    yield return info;
                }
            }
        }

        /// <summary>
        /// A type that failed the scan always throws; an unknown key throws only when
        /// throwIfNotFound is true and otherwise returns null.
        /// </summary>
        internal static MethodDefinitionEx GetMethodDefinitionEx(Type type, string methodKey, bool throwIfNotFound)
        {
            // Get the type record
            TypeRecord record = GetTypeRecord(type);
            if (record.ErrorMessage != null)
            {
                throw new YaRpcException(record.ErrorMessage);
            }

            // Get the method definition object
            MethodDefinitionEx info;
            // The public callers reject a null methodKey first, because the dictionary lookup
            // would throw on it.
            if (!record.Methods.TryGetValue(methodKey, out info))
            {
                if (throwIfNotFound)
                {
                    throw new YaRpcException("The '{0}' type does not have any public method with '{1}' key, flagged with the [YaRpcMethod] attribute.", type.FullName, methodKey);
                }
            }

            return info;
        }

        /// <summary>
        /// The lookup and the store each take the lock, but the scan runs outside it, so slow
        /// reflection does not block lookups for other types.
        /// </summary>
        internal static TypeRecord GetTypeRecord(Type type)
        {
            TypeRecord record;
            lock (_typeRecords)
            {
                _typeRecords.TryGetValue(type, out record);
            }
            // Two threads missing at the same time both scan the type; each returns its own record
            // and the last store wins, which is harmless because records are built from the same
            // reflection data.
            if (record == null)
            {
                record = CreateTypeRecord(type);
                lock (_typeRecords)
                {
                    // The indexer is used instead of Add so that a record stored by a concurrent
                    // scan is overwritten rather than throwing.
                    _typeRecords[type] = record;
                }
            }
            return record;
        }

        /// <summary>
        /// <para>Gets a <see cref="YaRpc.Core.YaRpcMethodDefinition"/> object with detailed information
        /// about the given type and method key.</para>
        /// </summary>
        /// <typeparam name="T">Type to be examined.</typeparam>
        /// <param name="methodKey">Item key of the method to retrieve.</param>
        /// <returns>A definition object, or <b>null</b> if method with the given key
        /// cannot be found in the type <c>T</c>.</returns>
        public static YaRpcMethodDefinition GetMethodDefinition<T>(string methodKey)
        {
            if (methodKey == null)
                throw new ArgumentNullException("methodKey");

            // throwIfNotFound is false, so an unknown key returns null, but a type that failed its
            // scan still throws.
            return GetMethodDefinitionEx(typeof(T), methodKey, false);
        }

        /// <summary>
        /// <para>Gets a <see cref="YaRpc.Core.YaRpcMethodDefinition"/> object with detailed information
        /// about the given type and method key.</para>
        /// </summary>
        /// <param name="type">Type to be examined.</param>
        /// <param name="methodKey">Item key of the method to retrieve.</param>
        /// <returns>A definition object, or <b>null</b> if method with the given key
        /// cannot be found in the <c>type</c> type.</returns>
        public static YaRpcMethodDefinition GetMethodDefinition(Type type, string methodKey)
        {
            if (type == null)
                throw new ArgumentNullException("type");
            if (methodKey == null)
                throw new ArgumentNullException("methodKey");
            // Same lookup as the generic overload, for a type known only at run time.
            return GetMethodDefinitionEx(type, methodKey, false);
        }

        /// <summary>
        /// <para>Gets an array of all <see cref="YaRpc.Core.YaRpcMethodDefinition"/> object with detailed information
        /// about the given type and method key.</para>
        /// </summary>
        /// <param name="type">Type to be examined.</param>
        /// <returns>An array of definition objects.</returns>
        public static YaRpcMethodDefinition[] GetAllMethodDefinitions(Type type)
        {
            // A type that failed its scan throws here instead of returning an empty array.
            TypeRecord record = GetTypeRecord(type);
            if (record.ErrorMessage != null)
            {
                throw new YaRpcException(record.ErrorMessage);
            }

            // A type with no attributed methods yields an empty array; element order follows
            // dictionary enumeration, which is not a guaranteed order.
            YaRpcMethodDefinition[] defs = new YaRpcMethodDefinition[record.Methods.Count];
            int i = 0;
            foreach (var item in record.Methods.Values)
            {
                defs[i++] = item;
            }
            return defs;
        }
    }
}
