using System;
using System.IO;
using System.Text.RegularExpressions;
using Raima.Rdm;
using Xunit;

// One class: the stand-in's databases are shared by the whole test process.
public class Perf06Tests
{
  private static int Run(RdmConnection conn, string sql)
  {
    var cmd = conn.CreateCommand();
    cmd.CommandText = sql;
    return cmd.ExecuteNonQuery();
  }

  private static RdmConnection Opened(string database)
  {
    var conn = new RdmConnection("host=local;openmode=x;tfstype=tfst;autocommit=off");
    conn.Open();
    Run(conn, "OPEN " + database);
    return conn;
  }

  [Fact]
  public void MainRunsEveryTransactionSizeAndDropsItsDatabase()
  {
    var output = new StringWriter();
    Console.SetOut(output);
    Console.SetIn(new StringReader("\n"));
    Assert.Equal(0, Perf06.Main(new string[0]));
    var expected = "^Perf06 Example\n\n\n";
    foreach (var size in new[] { 50000, 10000, 5000, 1000, 500, 100 })
      expected += $"Add {Perf06.NumRows} rows with {size,-5} rows/transaction\t\\d+ millisecs\n";
    Assert.Matches(expected + "\n\nHit <Enter> to continue\n$", output.ToString().Replace("\r", ""));
    Assert.Throws<InvalidOperationException>(() => Opened("perf06"));
  }
}
