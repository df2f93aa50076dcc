/*
 * Drives the client half of a timed perf test that each protocol subclass shares. PrepareTestData
 * fills the arguments. TestClient then picks the remote method and arguments for a TestCaseType,
 * fetches the proxy from the subclass, invokes the method by reflection count times under a
 * stopwatch, and stores the run's figures. Result formats those figures as one semicolon-separated
 * line. PrepareTestData must run before TestClient, or the arrays and string sent are empty and
 * the doubles are zero. Each instance keeps the figures of its last completed run only.
 */
using System;
using System.Diagnostics;

namespace PerfTests.Tools
{
  /// <summary>
  /// Client side common to all perf-test scenarios: the test data, the timed calls of the method
  /// that a TestCaseType names, and the result line. Each protocol only hands over its proxy.
  /// </summary>
  abstract class PerfTestScenario : ITestScenario
  {
    private readonly string _protocol;

    /// <summary>
    /// Empty until PrepareTestData runs, so a test run before it sends empty arrays and an empty
    /// string, not null.
    /// </summary>
    private long[] _longArray = new long[0];
    private string _string = String.Empty;
    private string[] _stringArray = new string[0];
    private double _in1;
    private double _in2;

    private TestCaseType _type;
    private int _size;
    private int _count;
    private TimeSpan _elapsed;
    private object _lastValue;

    protected PerfTestScenario(string protocol)
    {
      _protocol = protocol;
    }

    public abstract void StartServer(string ipAndport);

    public abstract void StopServer();

    /// <summary>
    /// Gets the proxy of the perf-test service; it has the methods TestMethod, testString,
    /// testStringArray, testDouble and testNothing.
    /// </summary>
    protected abstract object GetProxy(string ipAndport);

    public void PrepareTestData(int size)
    {
      _longArray = new long[size];
      _stringArray = new string[size];
      for (int i = 0; i < size; i++)
      {
        _longArray[i] = i;
        _stringArray[i] = i.ToString();
      }
      // For size 3 this gives long[] {0,1,2}, string[] {"0","1","2"}, "xxx", and the doubles 3 and
      // 0.5.
      _string = new string('x', size);
      _in1 = size;
      _in2 = 0.5;
    }

    public void TestClient(TestCaseType method, string ipAndport, int count, int size)
    {
      string methodName;
      object[] args;
      switch (method)
      {
        case TestCaseType.NOTHING:
          methodName = "testNothing";
          args = new object[0];
          break;
        case TestCaseType.LONG_ARRAY:
          methodName = "TestMethod";
          args = new object[] { _longArray };
          break;
        case TestCaseType.STRING:
          methodName = "testString";
          args = new object[] { _string };
          break;
        case TestCaseType.STRING_ARRAY:
          methodName = "testStringArray";
          args = new object[] { _stringArray };
          break;
        case TestCaseType.DOUBLE:
          methodName = "testDouble";
          args = new object[] { _in1, _in2 };
          break;
        default:
          throw new ArgumentException("Unknown test case type (" + method + ").", "method");
      }

      object proxy = GetProxy(ipAndport);
      // The method is looked up once by name on the proxy's runtime type, before the stopwatch
      // starts, so the lookup is not timed.
      System.Reflection.MethodInfo methodInfo = proxy.GetType().GetMethod(methodName);
      object lastValue = null;
      // The timed span covers only the invocations; GetProxy, and any connecting it does, happens
      // before it.
      Stopwatch stopwatch = Stopwatch.StartNew();
      for (int i = 0; i < count; i++)
      {
        try
        {
          lastValue = methodInfo.Invoke(proxy, args);
        }
        catch (System.Reflection.TargetInvocationException ex)
        {
          // Surfaces the exception the invoked method threw rather than reflection's wrapper; the
          // run stops there, so the figures of the previous run stay in place.
          throw ex.InnerException;
        }
      }
      stopwatch.Stop();

      // Stored only after the whole loop finishes, so Result always reports the last run that
      // completed.
      _type = method;
      _size = size;
      _count = count;
      _elapsed = stopwatch.Elapsed;
      _lastValue = lastValue;
    }

    public string Result()
    {
      // Invariant culture keeps the elapsed milliseconds' decimal point a dot, e.g.
      // "YNP;DOUBLE;3;1000;12.5;1.5"; a null last value, as from testNothing, leaves the last
      // field empty.
      return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4};{5}",
        _protocol, _type, _size, _count, _elapsed.TotalMilliseconds, _lastValue);
    }
  }
}
