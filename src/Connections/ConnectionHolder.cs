/*
 * Drives the whole benchmark: it creates the shared connection, sets up the perf06 database
 * through Perf06.Initialize, runs one insert-and-delete pass for each transaction size, then tears
 * down with Perf06.Cleanup and waits for Enter. SharedConnection is the state shared with Perf06,
 * whose Connection property returns it.
 */
using System;
using System.IO;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Raima.Rdm;

namespace Connections
{
  internal static class ConnectionHolder
  {
    public static void RunBenchmark()
    {
      ExtraTopLevelOperators.PrintFormatLine<Unit>(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Perf06 Example"));
      ExtraTopLevelOperators.PrintFormatLine<Unit>(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>(""));
      // Autocommit is off, so inserted rows only persist through the explicit commits made in
      // AddRows.
      // Perf06.Connection reads this field, so it must be assigned before Initialize or any run.
      SharedConnection = new RdmConnection("host=local;openmode=x;tfstype=tfst;autocommit=off");
      Perf06.Initialize(Perf06.Connection);
      ExtraTopLevelOperators.PrintFormatLine<Unit>(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>(""));
      // Each list element becomes one BenchmarkRun call, so the six sizes run in list order,
      // largest first, each against the same 10000 rows.
      ListModule.Iterate<int>(
        new Perf06.BenchmarkRun(),
        FSharpList<int>.Cons(50000, FSharpList<int>.Cons(10000, FSharpList<int>.Cons(5000, FSharpList<int>.Cons(1000, FSharpList<int>.Cons(500, FSharpList<int>.Cons(100, FSharpList<int>.Empty)))))));
      ExtraTopLevelOperators.PrintFormatLine<Unit>(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>(""));
      Perf06.Cleanup(Perf06.Connection);
      ExtraTopLevelOperators.PrintFormatLine<Unit>(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>(""));
      ExtraTopLevelOperators.PrintFormatLine<Unit>(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Hit <Enter> to continue"));
      Console.ReadLine();
    }

    internal static RdmConnection SharedConnection = null;

    internal static int Counter = 0;
  }
}
