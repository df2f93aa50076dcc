/*
 * Prints wall-clock timestamps around a measured step. End reports the time since the last Start,
 * which is kept in one static field, so Start/End pairs must not overlap across threads.
 */
using System;

namespace YaRpc.Test
{
  class MeasureTime
  {
    private static DateTime _startTime;

    public static void Start(string format, params object[] args)
    {
      _startTime = DateTime.Now;

      Console.Out.WriteLine("{0} : {1}", _startTime, String.Format(format, args));
    }

    public static void End(string format, params object[] args)
    {
      DateTime _endTime = DateTime.Now;
      TimeSpan _diff = _endTime - _startTime;

      Console.Out.WriteLine("{0} : {1} (consumes {2})",
          _endTime, String.Format(format, args),
          _diff);
    }
  }
}
