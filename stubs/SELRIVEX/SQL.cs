// Stand-in for the maker's SQL Server client (SELRIVEX.SQL): runs mScope's SQL as written on SQLite
// through Mono.Data.Sqlite. A batch is split into its statements with ScriptDom; GetUTCDate() and
// scope_identity() are given as SQLite functions and [dbo] names the database itself.
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using IsolationLevel = System.Data.IsolationLevel;

namespace SELRIVEX.SQL
{
    public class SQLClient
    {
        [ThreadStatic]
        private static long lastInsertId;

        /// <summary>
        /// Returns the UTC time as text to the millisecond, where SQL Server's GetUTCDate returns a
        /// datetime value.
        /// </summary>
        [SqliteFunction(Name = "GetUTCDate", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class GetUTCDateFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
        }

        /// <summary>
        /// Returns what last_insert_rowid gave after the previous statement on this thread, so it
        /// never gives null, unlike SQL Server's scope_identity when nothing was inserted in the
        /// scope.
        /// </summary>
        [SqliteFunction(Name = "scope_identity", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class ScopeIdentityFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return lastInsertId;
            }
        }

        static SQLClient()
        {
            SqliteFunction.RegisterFunction(typeof(GetUTCDateFunction));
            SqliteFunction.RegisterFunction(typeof(ScopeIdentityFunction));
        }

        public class ParameterList : List<KeyValuePair<string, object>>
        {
            public void Add(string name, object value)
            {
                Add(new KeyValuePair<string, object>(name, value));
            }
        }

        private readonly string sql;

        public SQLClient(string sql)
        {
            this.sql = sql;
        }

        public static implicit operator SQLClient(string sql)
        {
            return new SQLClient(sql);
        }

        public string ConnectionString { get; set; }
        public IsolationLevel ReadIsolationLevel { get; set; } = IsolationLevel.ReadCommitted;
        public IsolationLevel CommitIsolationLevel { get; set; } = IsolationLevel.ReadCommitted;
        public ParameterList Parameters { get; } = new ParameterList();

        /// <summary>
        /// The connection string of that name in the running program's config.
        /// </summary>
        public static string GetConnectionString(string name)
        {
            return SELRIVEX.Communication.DefaultConfig.Configuration.ConnectionStrings.ConnectionStrings[name]?.ConnectionString;
        }

        public void addPrm(string name, object value)
        {
            Parameters.Add(name, value);
        }

        public void Execute(bool commit)
        {
            Execute((Action<IDataReader>)null, commit);
        }

        /// <summary>
        /// Hands each row of the result to action with its index and its columns by name.
        /// </summary>
        public void Execute(Action<int, JObject> action)
        {
            int rowidx = 0;
            Execute(reader =>
            {
                var row = new JObject();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? JValue.CreateNull() : new JValue(reader.GetValue(i));
                action(rowidx++, row);
            }, false);
        }

        /// <summary>
        /// Runs each statement of the batch in order and hands every result row to action. With
        /// commit the batch runs in one transaction at CommitIsolationLevel.
        /// </summary>
        public void Execute(Action<IDataReader> action, bool commit)
        {
            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                using (var attach = connection.CreateCommand())
                {
                    attach.CommandText = "ATTACH DATABASE @file AS dbo";
                    attach.Parameters.Add(new SqliteParameter("@file", Path.GetFullPath(new SqliteConnectionStringBuilder(ConnectionString).DataSource)));
                    attach.ExecuteNonQuery();
                }
                var transaction = connection.BeginTransaction(commit ? CommitIsolationLevel : ReadIsolationLevel);
                foreach (var statement in Statements())
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = statement;
                        foreach (var p in Parameters.Where(p => statement.IndexOf(p.Key, StringComparison.OrdinalIgnoreCase) >= 0))
                            command.Parameters.Add(new SqliteParameter(p.Key, p.Value ?? DBNull.Value));
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.FieldCount > 0 && reader.Read())
                                action?.Invoke(reader);
                        }
                    }
                    using (var identity = connection.CreateCommand())
                    {
                        identity.Transaction = transaction;
                        identity.CommandText = "select last_insert_rowid()";
                        lastInsertId = Convert.ToInt64(identity.ExecuteScalar());
                    }
                }
                if (commit)
                    transaction.Commit();
                else
                    transaction.Rollback();
            }
        }

        private IEnumerable<string> Statements()
        {
            IList<ParseError> errors;
            var script = new TSql150Parser(true).Parse(new StringReader(sql), out errors) as TSqlScript;
            if (script == null || errors.Count > 0)
                return new[] { sql };
            return script.Batches.SelectMany(b => b.Statements).Select(s => sql.Substring(s.StartOffset, s.FragmentLength)).ToList();
        }
    }
}
