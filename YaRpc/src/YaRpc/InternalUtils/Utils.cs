using System;
using System.Collections.Generic;
using System.Globalization;

using YaRpc.Connections.Native;
using YaRpc.Core;
using YaRpc.Tools;
using YaRpc.Transports;


namespace YaRpc.InternalUtils
{
  internal static class Utils
  {
    /// <summary>
    /// Zero-length arrays hold no elements, so one instance can be shared by every caller.
    /// </summary>
    public static readonly object[] EMPTY_OBJECT_ARRAY = new object[0];
    public static readonly string[] EMPTY_STRING_ARRAY = new string[0];
    public static readonly YaRpcValueDefinition[] EMPTY_VALUE_DEFINITION_ARRAY = new YaRpcValueDefinition[0];
    public static readonly ParamDescriptor[] EMPTY_PARAM_DESCRIPTOR_ARRAY = new ParamDescriptor[0];


    public static readonly Type TYPE_IYARPC_CONNECTION = typeof(IYaRpcConnection);
    public static readonly Type TYPE_IYARPC_TRANSPORT = typeof(IYaRpcTransport);
    public static readonly Type TYPE_IYARPC_NATIVE_SERIALIZABLE = typeof(IYaRpcNativeSerializable);
    public static readonly Type TYPE_STRING = typeof(string);
    public static readonly Type TYPE_GUID = typeof(Guid);
    public static readonly Type TYPE_TIMESPAN = typeof(TimeSpan);
    public static readonly Type TYPE_BOOLEAN = typeof(bool);
    public static readonly Type TYPE_BYTE = typeof(byte);
    public static readonly Type TYPE_SBYTE = typeof(sbyte);
    public static readonly Type TYPE_INT16 = typeof(short);
    public static readonly Type TYPE_UINT16 = typeof(ushort);
    public static readonly Type TYPE_INT32 = typeof(int);
    public static readonly Type TYPE_UINT32 = typeof(uint);
    public static readonly Type TYPE_INT64 = typeof(long);
    public static readonly Type TYPE_UINT64 = typeof(ulong);
    public static readonly Type TYPE_SINGLE = typeof(float);
    public static readonly Type TYPE_DOUBLE = typeof(double);
    public static readonly Type TYPE_DECIMAL = typeof(decimal);
    public static readonly Type TYPE_DATETIME = typeof(DateTime);
    public static readonly Type TYPE_CHAR = typeof(char);


    /// <summary>
    /// One character of a protocol name (a URI scheme, e.g. "ynp+ssl").
    /// </summary>
    public const string PROTOCOL_NAME_REGEX = "[a-z0-9+.-]";


    /// <summary>
    /// Gets the lower-cased protocol name of the given URL ("ynp+ssl://host:1" gives "ynp+ssl"), or null if it has none.
    /// </summary>
    public static string GetProtocolNameFromUrl(string url)
    {
      if (url == null) return null;

      int index = url.IndexOf("://", StringComparison.Ordinal);
      // A URL that starts with "://" has no scheme and also gives null.
      if (index <= 0) return null;

      return url.Substring(0, index).ToLowerInvariant();
    }


    /// <summary>
    /// Splits the given URL into its parts; the port is -1 when the URL names none.
    /// </summary>
    /// <returns>False when the URL cannot be parsed.</returns>
    public static bool ParseUrl(string url, out string scheme, out string hostname, out int port, out string relativeUri, out string query, out string fragment)
    {
      scheme = hostname = relativeUri = query = fragment = null;
      port = -1;

      Uri uri;
      if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Host.Length == 0) return false;

      scheme = uri.Scheme;
      hostname = uri.Host;
      port = uri.IsDefaultPort ? -1 : uri.Port;
      relativeUri = uri.AbsolutePath;
      // Uri keeps the leading '?' in Query and the leading '#' in Fragment; both are empty when
      // absent.
      query = uri.Query;
      fragment = uri.Fragment;
      return true;
    }


    /// <summary>
    /// Gets an int parameter given as an int or a string, or the default value when the parameter is not present.
    /// </summary>
    /// <param name="mustBePositive">Whether a value less than one is refused.</param>
    public static int GetParameter(IDictionary<string, object> parameters, string name, int defaultValue, bool mustBePositive)
    {
      object value;
      // A null value counts as absent and yields the default.
      if (parameters == null || !parameters.TryGetValue(name, out value) || value == null) return defaultValue;

      return ConvertParamToInt32(value, name, mustBePositive);
    }


    /// <summary>
    /// Converts an int parameter given as an int or a string.
    /// </summary>
    /// <param name="mustBePositive">Whether a value less than one is refused.</param>
    /// <exception cref="ArgumentException">The value is not an int, or it is less than one while it must be positive.</exception>
    public static int ConvertParamToInt32(object value, string name, bool mustBePositive)
    {
      int result;
      // Only a boxed int is taken as is; a boxed long or short is refused. Strings are parsed with
      // the invariant culture, so " -42" gives -42 and "4.2" throws.
      if (value is int) result = (int)value;
      else if (!(value is string) || !Int32.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
        throw new ArgumentException("The parameter '" + name + "' must be an integer (was '" + ObjectToString(value) + "').", name);

      // Zero is refused as well as negatives.
      if (mustBePositive && result <= 0)
        throw new ArgumentException("The parameter '" + name + "' must be a positive value (was " + result.ToString(CultureInfo.InvariantCulture) + ").", name);

      return result;
    }


    public static string ObjectToString(object obj)
    {
      if (obj == null) return "<null>";

      try
      {
        // ToString may throw. Its message is returned instead, so building an error text never
        // fails.
        return obj.ToString();
      }
      catch (Exception ex)
      {
        return "<" + obj.GetType().FullName + ": " + ex.Message + ">";
      }
    }


    /// <summary>
    /// Floor of the binary logarithm (0 for 0).
    /// </summary>
    public static int Log2(uint value)
    {
      // Counts the shifts until the value is exhausted, e.g. 1 gives 0, 8 gives 3 and 9 gives 3.
      int result = 0;
      while ((value >>= 1) != 0) result++;
      return result;
    }
  }
}
