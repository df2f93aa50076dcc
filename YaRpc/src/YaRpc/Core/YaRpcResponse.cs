/*
 * Holds the result of one remote call: its output values or the exception it failed with, plus an
 * optional string-to-string context map.
 */
using System;
using System.Collections.Generic;


namespace YaRpc.Core
{
  public class YaRpcResponse
  {
    private object[] _outputs;
    private Exception _exception;
    private Dictionary<string, string> _context;


    public YaRpcResponse()
    {
    }


		/// <summary>
		/// Each constructor sets just one member, so Exception stays null here and Outputs stays
		/// null in the exception constructor.
		/// </summary>
		public YaRpcResponse(object [] outputs)
		{
			_outputs = outputs;
		}

		
		public YaRpcResponse(Exception exception)
		{
			_exception = exception;
		}


    
    public object [] Outputs
    {
      get
      {
        return _outputs;
      }
      set
      {
        _outputs = value;
      }
    }


    public Exception Exception
    {
      get
      {
        return _exception;
      }
      set
      {
        _exception = value;
      }
    }


		
		public Dictionary<string, string> Context
		{
			get
			{
				return _context;
			}
			set
			{
				_context = value;
			}
		}
  }
}
