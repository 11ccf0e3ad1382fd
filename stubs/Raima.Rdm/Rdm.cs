// Stand-in for the Raima.Rdm data provider, which no package registry serves. Databases live in
// memory for the life of the process and are shared by all its connections; a connection works on
// its own copy of the open database until it commits. It understands only the statements that
// Perf06 sends, and throws on anything else.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Raima.Rdm
{
  public class RdmConnection
  {
    private static readonly Dictionary<string, Dictionary<string, List<string>>> Databases = new();

    private static readonly string[] Statements =
    {
      @"^CREATE DATABASE (\w+)$", @"^OPEN (\w+)$", @"^CLOSE (\w+)$", @"^DROP DATABASE (\w+)$",
      @"^CREATE TABLE (\w+) \((.+)\)$", @"^INSERT INTO (\w+) VALUES (.+)$", @"^DELETE FROM (\w+)$", @"^COMMIT$"
    };

    private bool isOpen;
    private string database;
    private Dictionary<string, List<string>> tables;

    public RdmConnection(string connectionString)
    {
    }

    public void Open() => isOpen = true;

    public void Close()
    {
      isOpen = false;
      Forget();
    }

    public RdmCommand CreateCommand() => new RdmCommand(this);

    public RdmTransaction BeginTransaction() => new RdmTransaction(this);

    internal void Commit() => Databases[database ?? throw new InvalidOperationException("No database is open")] = Copy(tables);

    internal int Execute(string sql)
    {
      if (!isOpen)
        throw new InvalidOperationException("The connection is not open");
      Match m = null;
      int kind = Array.FindIndex(Statements, s => (m = Regex.Match(sql ?? "", s)).Success);
      string name = m.Groups[1].Value;
      switch (kind)
      {
        case 0:
          if (Databases.ContainsKey(name))
            throw new InvalidOperationException("Database " + name + " already exists");
          Databases[name] = new Dictionary<string, List<string>>();
          return Use(name);
        case 1:
          return Use(name);
        case 2:
          if (name != database)
            throw new InvalidOperationException("Database " + name + " is not open");
          return Forget();
        case 3:
          return Databases.Remove(name) ? 0 : throw new InvalidOperationException("No database " + name);
        case 4:
          Table(name, create: true);
          return 0;
        case 5:
          Table(name).Add(m.Groups[2].Value);
          return 1;
        case 6:
          var rows = Table(name);
          int count = rows.Count;
          rows.Clear();
          return count;
        case 7:
          Commit();
          return 0;
        default:
          throw new InvalidOperationException("Statement not understood: " + sql);
      }
    }

    private int Use(string name)
    {
      database = name;
      tables = Copy(Databases.TryGetValue(name, out var stored) ? stored : throw new InvalidOperationException("No database " + name));
      return 0;
    }

    private int Forget()
    {
      database = null;
      tables = null;
      return 0;
    }

    private List<string> Table(string name, bool create = false)
    {
      if (tables == null)
        throw new InvalidOperationException("No database is open");
      if (create)
        tables.Add(name, new List<string>());
      return tables.TryGetValue(name, out var rows) ? rows : throw new InvalidOperationException("No table " + name);
    }

    private static Dictionary<string, List<string>> Copy(Dictionary<string, List<string>> source) =>
      source.ToDictionary(p => p.Key, p => new List<string>(p.Value));
  }

  public class RdmCommand : IDisposable
  {
    private readonly RdmConnection connection;

    internal RdmCommand(RdmConnection connection) => this.connection = connection;

    public string CommandText { get; set; }

    public int ExecuteNonQuery() => connection.Execute(CommandText);

    // An in-memory command holds nothing to release.
    public void Dispose()
    {
    }
  }

  public class RdmTransaction
  {
    private readonly RdmConnection connection;

    internal RdmTransaction(RdmConnection connection) => this.connection = connection;

    public void Commit() => connection.Commit();
  }
}
