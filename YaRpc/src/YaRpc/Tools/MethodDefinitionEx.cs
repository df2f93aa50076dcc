using System.Reflection;
using System.Reflection.Emit;
using YaRpc.Core;

namespace YaRpc.Tools
{
	/// <summary>
	/// Represents definition of a method to call (includes method's name, reflection and metadata, as well as methors routing deltail.
	/// </summary>
	internal class MethodDefinitionEx : YaRpcMethodDefinition
	{
		internal int _inputsCount;
		internal int _outputsCount;
		internal MethodInfo _methodInfo;
		internal MethodInfo _endMethodInfo;
		internal bool _hasReturnValue;
		internal bool _hasOutOnlyParams;
		/// <summary>
		/// One entry per parameter of a synchronous method, in declaration order; stays null for
		/// asynchronous methods.
		/// </summary>
		internal ParamDescriptor[] _paramDescs;
		internal YaRpcRequestFlags _requestFlags;
	}
}
