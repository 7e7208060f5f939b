/*
 * Wraps an ADO.NET connection whose provider and connection string are both looked up by name in
 * the application's configuration, so callers supply only SQL text and name-value parameters.
 * Every query and command goes through CreateCommand, which attaches the current transaction, if
 * any, and converts the parameter dictionary into provider parameters. Callers construct the
 * connection, call Open, may bracket work with BeginTransaction and Commit, and then dispose it.
 * Dispose also disposes a transaction that was begun but not committed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace ICON.Provider
{
    public class Connection : IDisposable
    {
        private readonly DbProviderFactory factory;
        private readonly DbConnection connection;
        private DbTransaction transaction;

        public Connection(string db)
        {
            // An unknown name gives a null setting, and the next line then throws
            // NullReferenceException.
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings[db];
            factory = DbProviderFactories.GetFactory(setting.ProviderName);
            connection = factory.CreateConnection();
            connection.ConnectionString = setting.ConnectionString;
        }

        public void Open()
        {
            connection.Open();
        }

        public void BeginTransaction()
        {
            transaction = connection.BeginTransaction();
        }

        public void Commit()
        {
            transaction.Commit();
            // Clearing the field makes later commands run outside the finished transaction and
            // keeps Dispose from disposing it again.
            transaction = null;
        }

        public void Dispose()
        {
            if (transaction != null)
            {
                transaction.Dispose();
            }
            connection.Dispose();
        }

        public DataTable ExecuteQuery(string sql, ParameterCollection parameters = null)
        {
            DataTable table = new DataTable();
            using (DbCommand command = CreateCommand(sql, parameters))
            using (DbDataAdapter adapter = factory.CreateDataAdapter())
            {
                adapter.SelectCommand = command;
                adapter.Fill(table);
            }
            return table;
        }

        public int ExecuteCommand(string sql, ParameterCollection parameters = null)
        {
            using (DbCommand command = CreateCommand(sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        private DbCommand CreateCommand(string sql, ParameterCollection parameters)
        {
            DbCommand command = connection.CreateCommand();
            // This is null when no transaction is open. Once BeginTransaction has run, each
            // command made here joins that transaction.
            command.Transaction = transaction;
            command.CommandText = sql;
            foreach (KeyValuePair<string, object> item in parameters ?? new ParameterCollection())
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = item.Key;
                // ADO.NET does not send a parameter whose Value is null as SQL NULL, so null is
                // mapped to DBNull.Value.
                parameter.Value = item.Value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }

    public class ParameterCollection : Dictionary<string, object>
    {
        public void AddWithValue(string name, object value)
        {
            // The indexer replaces an existing name instead of throwing as Dictionary.Add would,
            // so the last value wins.
            this[name] = value;
        }
    }

    public class GridOption
    {
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
    }
}
