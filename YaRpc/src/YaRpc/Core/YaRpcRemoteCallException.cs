using System;


namespace YaRpc.Core
{
	/// <summary>
	/// StackTrace puts the remote frames first, then a marker line, then the local frames where
	/// this exception was thrown here.
	/// </summary>
	public class YaRpcRemoteCallException: YaRpcException
	{
		private string _remoteStackTrace;


		/// <summary>Wraps an exception that ended a remote call on this side.</summary>
		public YaRpcRemoteCallException(Exception innerException): base(innerException, innerException.Message)
		{
		}


		/// <summary>Rebuilds an exception thrown by the remote side (the code is reserved for future use).</summary>
		public YaRpcRemoteCallException(int code, string type, string message, string stackTrace): base(type + ": " + message)
		{
			_remoteStackTrace = stackTrace;
		}


		protected YaRpcRemoteCallException(string message): base(message)
		{
		}


		public override string StackTrace
		{
			get
			{
				// Null when built from a local inner exception or a plain message, so only the
				// local trace is reported.
				if (_remoteStackTrace == null)
					return base.StackTrace;

				return _remoteStackTrace + Environment.NewLine + "   --- end of the remote stack trace ---" + Environment.NewLine + base.StackTrace;
			}
		}
	}
}
