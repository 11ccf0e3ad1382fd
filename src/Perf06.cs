/*
 * Measures how insert time over an RDM connection depends on how many rows each transaction holds.
 * Initialize opens the connection and recreates perf06 with one table. Each BenchmarkRun then
 * calls AddRows, which folds over the row numbers with BatchStepFactory and BatchInsertStep to
 * insert and commit in batches, and DeleteRows, which empties the table again. Cleanup must come
 * last, since it closes and drops the database and closes the connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Raima.Rdm;

[CompilationMapping(SourceConstructFlags.Module)]
public static partial class Perf06
{
  /// <summary>
  /// Any exception is swallowed, so Initialize proceeds when perf06 does not exist yet; the name
  /// check sits inside the try, so its exception is swallowed too.
  /// </summary>
  public static void DropDatabase(RdmConnection conn, string name)
  {
    using var cmd = conn.CreateCommand();
    try
    {
      cmd.CommandText = "DROP DATABASE " + CheckDatabaseName(name);
      cmd.ExecuteNonQuery();
    }
    catch (Exception)
    {
    }
  }
  
  /// <summary>
  /// Leaves the database committed but closed, so callers must reopen it, as Initialize does; every
  /// statement in cmds reuses the one command.
  /// </summary>
  public static void CreateThisDatabase(RdmConnection conn, string name, string[] cmds)
  {
    using var cmd = conn.CreateCommand();
    cmd.CommandText = "CREATE DATABASE " + CheckDatabaseName(name);
    cmd.ExecuteNonQuery();
    ArrayModule.Iterate<string>(new StatementExecutor(cmd), cmds);
    cmd.CommandText = "COMMIT";
    cmd.ExecuteNonQuery();
    cmd.CommandText = "CLOSE " + name;
    cmd.ExecuteNonQuery();
  }
  
  public static void AddRows(RdmConnection conn, int transactionSize)
  {
    // The header prints without a newline, e.g. "Add 10000 rows with 500   rows/transaction", so
    // the elapsed time printed at the end lands on the same line.
    FSharpFunc<int, FSharpFunc<int, Unit>> fmt = ExtraTopLevelOperators.PrintFormat<FSharpFunc<int, FSharpFunc<int, Unit>>>(new PrintfFormat<FSharpFunc<int, FSharpFunc<int, Unit>>, TextWriter, Unit, Unit, Tuple<int, int>>("Add %d rows with %-5d rows/transaction"));
    FSharpFunc<int, int>.InvokeFast<Unit>(new CurriedRowAction(fmt), NumRows, transactionSize);
    Stopwatch sw = Stopwatch.StartNew();
    using var cmd = conn.CreateCommand();
    cmd.CommandText = "INSERT INTO Simple VALUES 1";
    var arg0 = Operators.CreateSequence<int>(Operators.OperatorIntrinsics.RangeInt32(1, 1, NumRows));
    // Fold state is (open transaction or None, rows in it); None is null, so the fold starts with
    // no transaction and a count of 0.
    var initialState = new Tuple<FSharpOption<RdmTransaction>, int>(null, 0);
    var folder = new BatchStepFactory(conn, transactionSize, cmd);
    // With transactionSize 500 every 500th row commits and resets the state, giving 20 commits and
    // a final (None, 0); with 50000 the count never reaches the size, so all 10000 rows stay in
    // one open transaction.
    var finalState = SeqModule.Fold<int, Tuple<FSharpOption<RdmTransaction>, int>>(folder, initialState, arg0);
    FSharpOption<RdmTransaction> openTrans = finalState.Item1;
    // Commits the leftover rows when the size does not divide NumRows, or the single transaction
    // when it exceeds NumRows; without it those rows would not persist.
    if (openTrans != null)
    {
      openTrans.Value.Commit();
    }
    sw.Stop();
    FSharpFunc<long, Unit> printElapsed = ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<long, Unit>>(new PrintfFormat<FSharpFunc<long, Unit>, TextWriter, Unit, Unit, long>("\t%d millisecs"));
    printElapsed.Invoke(sw.ElapsedMilliseconds);
  }
  
  /// <summary>
  /// Only a letter or underscore followed by letters, digits or underscores passes: "perf06" is
  /// accepted, while null, "6db" or "a b" throw ArgumentException.
  /// </summary>
  private static string CheckDatabaseName(string name)
  {
    if (name == null || !Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$"))
    {
      throw new ArgumentException("Invalid database name", "name");
    }
    return name;
  }
  
  /// <summary>
  /// Null until RunBenchmark assigns SharedConnection, so nothing may read it earlier.
  /// </summary>
  [CompilationMapping(SourceConstructFlags.Value)]
  public static RdmConnection Connection
  {
    get
    {
      return Connections.ConnectionHolder.SharedConnection;
    }
  }
  
  [CompilationMapping(SourceConstructFlags.Value)]
  public static int NumRows
  {
    get
    {
      return 10000;
    }
  }
  
  /// <summary>
  /// The connection must be open before DropDatabase runs; CreateThisDatabase leaves perf06 closed,
  /// hence the OPEN here.
  /// </summary>
  public static void Initialize(RdmConnection conn)
  {
    conn.Open();
    Perf06.DropDatabase(conn, "perf06");
    Perf06.CreateThisDatabase(conn, "perf06", new string[] { "CREATE TABLE Simple (int_col INTEGER)" });
    using var cmd = conn.CreateCommand();
    cmd.CommandText = "OPEN perf06";
    cmd.ExecuteNonQuery();
  }
  
  /// <summary>
  /// Runs after the timed inserts, so the next transaction size starts from an empty table without
  /// counting the delete.
  /// </summary>
  public static void DeleteRows(RdmConnection conn)
  {
    using var cmd = conn.CreateCommand();
    cmd.CommandText = "DELETE FROM Simple";
    cmd.ExecuteNonQuery();
    cmd.CommandText = "COMMIT";
    cmd.ExecuteNonQuery();
  }
  
  /// <summary>
  /// The database is closed before it is dropped, and the connection is closed last.
  /// </summary>
  public static void Cleanup(RdmConnection conn)
  {
    using var cmd = conn.CreateCommand();
    cmd.CommandText = "CLOSE perf06";
    cmd.ExecuteNonQuery();
    Perf06.DropDatabase(conn, "perf06");
    conn.Close();
  }
  
  [EntryPoint]
  public static int Main(string[] argv)
  {
    Connections.ConnectionHolder.RunBenchmark();
    return 0;
  }
  
  internal class StatementExecutor : FSharpFunc<string, Unit>
  {
    public RdmCommand cmd;
    
    internal StatementExecutor(RdmCommand cmd)
    {
      this.cmd = cmd;
    }
    
    public override Unit Invoke(string c)
    {
      cmd.CommandText = c;
      cmd.ExecuteNonQuery();
      return null;
    }
  }
  
  [Serializable]
  internal class RowActionForwarder : FSharpFunc<int, Unit>
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<int, Unit> Inner;
    
    internal RowActionForwarder(FSharpFunc<int, Unit> inner)
    {
      this.Inner = inner;
    }
    
    public override Unit Invoke(int arg20)
    {
      return Inner.Invoke(arg20);
    }
  }
  
  [Serializable]
  internal class CurriedRowAction : FSharpFunc<int, FSharpFunc<int, Unit>>
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<int, FSharpFunc<int, Unit>> Inner;
    
    internal CurriedRowAction(FSharpFunc<int, FSharpFunc<int, Unit>> inner)
    {
      this.Inner = inner;
    }
    
    public override FSharpFunc<int, Unit> Invoke(int arg10)
    {
      var arg20 = Inner.Invoke(arg10);
      return new RowActionForwarder(arg20);
    }
  }
  
  /// <summary>
  /// One fold step per row: it reuses the open transaction or begins one, runs the insert, then
  /// either commits and resets to (None, 0) once the count reaches transactionSize or returns the
  /// transaction with the new count.
  /// </summary>
  internal class BatchInsertStep : FSharpFunc<int, Tuple<FSharpOption<RdmTransaction>, int>>
  {
    public RdmConnection conn;
    public int transactionSize;
    public RdmCommand cmd;
    public FSharpOption<RdmTransaction> trans;
    public int count;
    
    internal BatchInsertStep(RdmConnection conn, int transactionSize, RdmCommand cmd, FSharpOption<RdmTransaction> trans, int count)
    {
      this.conn = conn;
      this.transactionSize = transactionSize;
      this.cmd = cmd;
      this.trans = trans;
      this.count = count;
    }
    
    public override Tuple<FSharpOption<RdmTransaction>, int> Invoke(int ii)
    {
      RdmTransaction openTrans;
      if (trans == null)
      {
        openTrans = conn.BeginTransaction();
      }
      else
      {
        openTrans = trans.Value;
      }
      cmd.ExecuteNonQuery();
      int num4 = count + 1;
      // Exact equality: with a transactionSize of 0 or below the count never matches, so only the
      // final commit in AddRows ends the transaction.
      if (num4 == transactionSize)
      {
        openTrans.Commit();
        return new Tuple<FSharpOption<RdmTransaction>, int>(null, 0);
      }
      else
      {
        return new Tuple<FSharpOption<RdmTransaction>, int>(FSharpOption<RdmTransaction>.Some(openTrans), num4);
      }
    }
  }
  
  /// <summary>
  /// Unpacks the fold state and returns a BatchInsertStep bound to it, which Fold then applies to
  /// the row number, so each row gets a fresh step carrying the current transaction and count.
  /// </summary>
  internal class BatchStepFactory : FSharpFunc<Tuple<FSharpOption<RdmTransaction>, int>, FSharpFunc<int, Tuple<FSharpOption<RdmTransaction>, int>>>
  {
    public RdmConnection conn;
    public int transactionSize;
    public RdmCommand cmd;
    
    internal BatchStepFactory(RdmConnection conn, int transactionSize, RdmCommand cmd)
    {
      this.conn = conn;
      this.transactionSize = transactionSize;
      this.cmd = cmd;
    }
    
    public override FSharpFunc<int, Tuple<FSharpOption<RdmTransaction>, int>> Invoke(Tuple<FSharpOption<RdmTransaction>, int> tupledArg)
    {
      var trans = tupledArg.Item1;
      var count = tupledArg.Item2;
      return new BatchInsertStep(conn, transactionSize, cmd, trans, count);
    }
  }
  
  [Serializable]
  internal class BenchmarkRun : FSharpFunc<int, Unit>
  {
    internal BenchmarkRun()
    {
    }
    
    public override Unit Invoke(int transSize)
    {
      Perf06.AddRows(Perf06.Connection, transSize);
      Perf06.DeleteRows(Perf06.Connection);
      return null;
    }
  }
}
