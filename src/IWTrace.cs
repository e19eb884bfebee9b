using System;
using System.Diagnostics;
using System.Reflection;

namespace MinoTia.Tracing
{
  /// <summary>
  /// Entry and exit lines for each step, written through Trace while the IWTrace switch of the
  /// configuration file is on.
  /// </summary>
  public static class IWTrace
  {
    private static readonly BooleanSwitch _switch = new BooleanSwitch("IWTrace", "Entry and exit of each step");

    public static bool IsEntryEnabled
    {
      get { return _switch.Enabled; }
    }

    public static bool IsExitEnabled
    {
      get { return _switch.Enabled; }
    }

    public static void Entry(MethodBase method, DateTime entry)
    {
      Trace.WriteLine(string.Format("{0:o} Entry {1}.{2}", entry, method.DeclaringType.FullName, method.Name));
    }

    public static void Exit(MethodBase method, DateTime exit, DateTime entry)
    {
      Trace.WriteLine(string.Format("{0:o} Exit {1}.{2} after {3} ms", exit, method.DeclaringType.FullName, method.Name, (exit - entry).TotalMilliseconds));
    }
  }
}
