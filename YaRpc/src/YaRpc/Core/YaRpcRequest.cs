/*
 * Holds one outgoing remote call as a plain mutable bag of values. These are the object and method
 * keys, flags, input values with their definitions, output definitions, a timeout and a string
 * context map. Nothing is checked: each property stores and returns exactly what it was given.
 * Every field starts null or zero, so the timeout reads as TimeSpan.Zero until it is set.
 */
using System;
using System.Collections.Generic;


namespace YaRpc.Core
{
  public class YaRpcRequest
  {
    private string _objectKey;
    private string _methodKey;
    private YaRpcRequestFlags _flags;
    /// <summary>
    /// The array is held by reference, so later changes to its elements show through Inputs.
    /// </summary>
    private object[] _inputs;
    private IList<YaRpcValueDefinition> _inputsDefinition;
    private IList<YaRpcValueDefinition> _outputsDefinition;
    private TimeSpan _timeout;
    /// <summary>
    /// Null until assigned; the request never creates the dictionary itself.
    /// </summary>
    private Dictionary<string, string> _context;


    public YaRpcRequest()
    {
    }


    public string ObjectKey
    {
      get
      {
        return _objectKey;
      }
      set
      {
        _objectKey = value;
      }
    }


    public string MethodKey
    {
      get
      {
        return _methodKey;
      }
      set
      {
        _methodKey = value;
      }
    }


    public YaRpcRequestFlags Flags
    {
      get
      {
        return _flags;
      }
      set
      {
        _flags = value;
      }
    }


    public object [] Inputs
    {
      get
      {
        return _inputs;
      }
      set
      {
        _inputs = value;
      }
    }


    public IList<YaRpcValueDefinition> InputsDefinition
    {
      get
      {
        return _inputsDefinition;
      }
      set
      {
        _inputsDefinition = value;
      }
    }


    public IList<YaRpcValueDefinition> OutputsDefinition
    {
      get
      {
        return _outputsDefinition;
      }
      set
      {
        _outputsDefinition = value;
      }
    }


    public TimeSpan Timeout
    {
      get
      {
        return _timeout;
      }
      set
      {
        _timeout = value;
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
