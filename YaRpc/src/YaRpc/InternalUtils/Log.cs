/*
 * Process-wide diagnostic log that writes timestamped lines to one shared TextWriter, indented per
 * thread through Enter/Exit or by disposing what Scope returns. Output needs both Enabled and a
 * non-null Target. Any formatting or writing failure is swallowed, so logging never raises into
 * the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Globalization;


namespace YaRpc.InternalUtils
{
  internal static class Log
  {
    private static TextWriter _target;
    /// <summary>
    /// ThreadStatic: each thread keeps its own nesting depth, starting at zero, so concurrent calls
    /// don't shift each other's indentation.
    /// </summary>
    [ThreadStatic] private static int _indentLevel;


    public static TextWriter Target
    {
      get
      {
        return _target;
      }
      set
      {
        // The atomic swap means only one setter closes a given old writer; failures while closing
        // it are ignored.
        TextWriter old = Interlocked.Exchange(ref _target, value);
        if (old != null)
        {
          try { old.Close(); }
          catch { }
        }
      }
    }


    public static void EnableToFile(string filename, bool append)
    {
      if (filename == null) throw new ArgumentNullException("filename");


      Target = null;

      StreamWriter sw = new StreamWriter(filename, append, Encoding.UTF8);
      sw.AutoFlush = true;


      // Wrapped so that writes from several threads don't interleave within one line.
      TextWriter tw = TextWriter.Synchronized(sw);


      // Enabled is raised before the writer is installed; events in between are formatted but
      // dropped by the null check below.
      Enabled = true;
      Target = tw;
    }


    public static bool Enabled;


    internal static void Event(string messageFormat, params object[] args)
    {
      if (!Enabled) return;

      try
      {
        DateTime now = DateTime.Now;


        // Capacity guess of 40 for the prefix, plus the format, plus 16 per argument: a
        // 20-character format with 2 args reserves 92.
        StringBuilder sb = new StringBuilder(40 + messageFormat.Length + 16 * (args == null ? 0 : args.Length));
        sb.Append('[');
        sb.Append(now.ToString(CultureInfo.InvariantCulture));
        sb.Append('.');
        sb.Append(now.Millisecond.ToString("000"));
        sb.Append("] ");
        sb.Append(Thread.CurrentThread.ManagedThreadId.ToString("X8"));
        sb.Append(": ");
        sb.Append('\t', _indentLevel);


        if (args == null || args.Length == 0) sb.Append(messageFormat);
        else
        {
          for (int i = 0; i < args.Length; i++)
          {
            object arg = args[i];
            if (arg == null) args[i] = "<null>";
            else if (arg is Array)
            {
              Array a = (Array)arg;
              args[i] = a.GetType().GetElementType().FullName + "[" + a.Length.ToString() + "]";
            }
          }


          sb.AppendFormat(CultureInfo.InvariantCulture, messageFormat, args); 
        }


        // Continuation lines of a multi-line message are padded past the prefix and re-indented to
        // the current depth.
        sb.Replace("\n", "\n                                    " + new string('\t', _indentLevel));


        TextWriter target = _target;
        if (target != null) target.WriteLine(sb.ToString());
      }
      catch (Exception)
      {
      }
    }


    internal static void Enter(string methodName, string paremetersFormat, params object[] args)
    {
      Event(methodName + "(" + paremetersFormat + ") called", args);
      _indentLevel++;
    }


    internal static void Exit(string methodName)
    {
      if (!Enabled) return;
      _indentLevel--;
      if (_indentLevel < 0) _indentLevel = 0;
    }


    internal static void Exception(Exception ex)
    {
      Event("Exception occured (will be rethrown): {0}", ex);
    }


    internal static IDisposable Scope(string methodName, string paremetersFormat, params object[] args)
    {
      // Returning null is fine in a using statement, which skips Dispose for a null resource.
      if (!Enabled) return null;

      Enter(methodName, paremetersFormat, args);
      return new ExitOnDispose(methodName);
    }


    private sealed class ExitOnDispose: IDisposable
    {
      private readonly string _methodName;


      public ExitOnDispose(string methodName)
      {
        _methodName = methodName;
      }


      public void Dispose()
      {
        Exit(_methodName);
      }
    }
  }
}
