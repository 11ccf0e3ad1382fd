/*
 * Runs Perf06's entry point and its helpers against the in-memory provider, checking console
 * output with regular expressions and database contents through extra connections. Connect, Opened
 * and Run each give a fresh open connection or send one statement. Because the provider's
 * databases persist for the whole process, a second connection sees only what the first has
 * committed, and a failed OPEN shows that a database is gone.
 */
using System;
using System.IO;
using Raima.Rdm;
using Xunit;

// One class: the stand-in's databases are shared by the whole test process.
public class Perf06Tests
{
  /// <summary>
  /// Returns ExecuteNonQuery's count, which for DELETE FROM in this provider is the number of rows
  /// removed.
  /// </summary>
  private static int Run(RdmConnection conn, string sql)
  {
    var cmd = conn.CreateCommand();
    cmd.CommandText = sql;
    return cmd.ExecuteNonQuery();
  }

  private static RdmConnection Connect()
  {
    // The provider ignores this string, so only Open matters.
    var conn = new RdmConnection("host=local;openmode=x;tfstype=tfst;autocommit=off");
    conn.Open();
    return conn;
  }

  /// <summary>
  /// Throws InvalidOperationException when the database does not exist or the name does not match
  /// OPEN's pattern.
  /// </summary>
  private static RdmConnection Opened(string database)
  {
    var conn = Connect();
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
    // Dropping "\r" keeps the match independent of the platform's line ending, and "\\d+" accepts
    // any timing.
    Assert.Matches(expected + "\n\nHit <Enter> to continue\n$", output.ToString().Replace("\r", ""));
    // Main must have dropped perf06 before returning.
    Assert.Throws<InvalidOperationException>(() => Opened("perf06"));
  }

  [Fact]
  public void AddRowsCommitsEveryRowAndDeleteRowsEmptiesTheTable()
  {
    var conn = Connect();
    Perf06.CreateThisDatabase(conn, "addrows", new[] { "CREATE TABLE Simple (int_col INTEGER)" });
    // Closing discards conn's uncommitted copy. A new connection counts the committed rows by
    // deleting them and never commits, so nothing changes. Reopening conn then reloads the
    // committed tables.
    Func<int> committedRows = () =>
    {
      conn.Close();
      var count = Run(Opened("addrows"), "DELETE FROM Simple");
      conn.Open();
      Run(conn, "OPEN addrows");
      return count;
    };
    Run(conn, "OPEN addrows");
    // 3000 leaves a trailing partial batch of 1000 rows; 0 keeps every row in one transaction.
    foreach (var size in new[] { 3000, 0 })
    {
      var output = new StringWriter();
      Console.SetOut(output);
      Perf06.AddRows(conn, size);
      // {size,-5} left-aligns the size in five characters, so 0 prints as "0" plus four spaces.
      Assert.Matches($"^Add {Perf06.NumRows} rows with {size,-5} rows/transaction\t\\d+ millisecs\n$", output.ToString());
      Assert.Equal(Perf06.NumRows, committedRows());
      Perf06.DeleteRows(conn);
      Assert.Equal(0, committedRows());
    }
  }

  [Theory]
  [InlineData("")]
  [InlineData(null)]
  [InlineData("1x")]
  [InlineData("x; DROP DATABASE y")]
  public void CreateThisDatabaseRejectsANameThatIsNotAnIdentifier(string name)
  {
    var conn = Connect();
    Assert.Throws<ArgumentException>(() => Perf06.CreateThisDatabase(conn, name, new string[0]));
    // A rejected name must not leave a database behind.
    Assert.Throws<InvalidOperationException>(() => Opened(name));
  }

  [Fact]
  public void DropDatabaseSwallowsFailuresAndDropsAnExistingDatabase()
  {
    var conn = Connect();
    // Neither a missing database nor a name that is not an identifier may throw.
    Perf06.DropDatabase(conn, "missing");
    Perf06.DropDatabase(conn, "x; DROP DATABASE y");
    Perf06.CreateThisDatabase(conn, "dropped", new string[0]);
    Perf06.DropDatabase(conn, "dropped");
    Assert.Throws<InvalidOperationException>(() => Opened("dropped"));
  }
}
