using System;

using YaRpc.Core;


namespace YaRpc.Tools
{
  /// <summary>
  /// Marks a method that YaRpc serves and calls remotely (see YaRpcObjectExplorer).
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public sealed class YaRpcMethodAttribute: Attribute
  {
    private YaRpcMethodFlags _flags;
    private YaRpcRequestFlags _requestFlags;
    private string _methodKey;
    private string _asyncEndMethod;


    public YaRpcMethodAttribute()
    {
    }


    /// <summary>
    /// Asynchronous switches the method to the BeginXYZ/EndXYZ pattern and its naming rules.
    /// </summary>
    public YaRpcMethodFlags Flags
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


    /// <summary>
    /// Copied into every request the proxy sends; NoExceptionThrowing is rejected when the type is
    /// explored.
    /// </summary>
    public YaRpcRequestFlags RequesFlags
    {
      get
      {
        return _requestFlags;
      }
      set
      {
        _requestFlags = value;
      }
    }


    /// <summary>
    /// The key the method is called by; the method's name (without 'Begin' for asynchronous methods) when null.
    /// </summary>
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


    /// <summary>
    /// The name of the 'EndXYZ' method of an asynchronous 'BeginXYZ' method; derived from the name when null.
    /// </summary>
    public string AsyncEndMethod
    {
      get
      {
        return _asyncEndMethod;
      }
      set
      {
        _asyncEndMethod = value;
      }
    }
  }
}
