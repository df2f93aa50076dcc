/*
 * Describes a callable method by its key, flags and input and output value definitions, which the
 * binary connection uses to type and count arguments. The public constructor rejects a null key;
 * the internal constructor leaves every field unset, and the internal fields let assembly code
 * fill them directly.
 */
using System;
using System.Collections.Generic;
using YaRpc.InternalUtils;

namespace YaRpc.Core
{
	public class YaRpcMethodDefinition
	{
		internal YaRpcMethodDefinition() {}

		/// <exception cref="ArgumentNullException">methodKey was null</exception>
		public YaRpcMethodDefinition(string methodKey, YaRpcMethodFlags flags, IList<YaRpcValueDefinition> inputs, IList<YaRpcValueDefinition> outputs)
		{
			if(methodKey == null)
			{
				throw new ArgumentNullException("methodKey");
			}

			_methodKey = methodKey;
			_flags = flags;
			// Null lists become a shared empty array, so Inputs and Outputs are never null when
			// this constructor is used.
			_inputs = inputs ?? Utils.EMPTY_VALUE_DEFINITION_ARRAY;
			_outputs = outputs ?? Utils.EMPTY_VALUE_DEFINITION_ARRAY;
		}

		internal string _methodKey;

		public string MethodKey
		{
			get
			{
				return _methodKey;
			}
		}

		internal YaRpcMethodFlags _flags;

		public YaRpcMethodFlags Flags
		{
			get
			{
				return _flags;
			}
		}

		internal IList<YaRpcValueDefinition> _inputs;

		public IList<YaRpcValueDefinition> Inputs
		{
			get
			{
				return _inputs;
			}
		}

		internal IList<YaRpcValueDefinition> _outputs;

		public IList<YaRpcValueDefinition> Outputs
		{
			get
			{
				return _outputs;
			}
		}
	}
}
