/*
 * Declares database access over SQL Server: Dapper queries that return mapped objects, single
 * rows, multiple result grids or DataTables, plus commands, a connection test, transaction control
 * and switching the target database. Most calls come in pairs, with and without a
 * CancellationToken.
 */
using Microsoft.Data.SqlClient;
using System.Data;

using Dapper;

namespace BraleZo.Siteweb.Services
{
    public interface IDataService
    {
        SqlConnection GetConnection();
        Task<DataTable> RunSqlQueryAsync(string query, CancellationToken cancellationToken = default);
        Task<IEnumerable<T>> QueryAsync<T>(string sql, CancellationToken cts, object? param = null);
        Task<IEnumerable<T>> QueryAsync<T>(string sql, object? param = null);
        Task<T> QueryFirstOrDefaultAsync<T>(string sql, CancellationToken cts, object? param = null);
        Task<T> QueryFirstOrDefaultAsync<T>(string sql, object? param = null);
        /// <summary>
        /// Multi-result queries and commands can take an optional SqlTransaction.
        /// </summary>
        Task<SqlMapper.GridReader> QueryMultipleAsync(string sql, CancellationToken cts, object? param = null, SqlTransaction transaction = null);
        Task<SqlMapper.GridReader> QueryMultipleAsync(string sql, object? param = null, SqlTransaction transaction = null);
        Task<DataTable> QueryDataTableAsync(string sql, CancellationToken cts, object? param = null);
        Task<DataTable> QueryDataTableAsync(string sql, object? param = null);
        Task<int> ExecuteAsync(string sql, CancellationToken cts, object? param = null, SqlTransaction transaction = null);
        Task<int> ExecuteAsync(string sql, object? param = null, SqlTransaction transaction = null);
        Task<bool> TestConnectionAsync(string adresse_serveur, string instanceSql, string catalogue, int timeoutMilliseconds);
        SqlTransaction m_currentTransaction { get;  }
        Task BeginTransactionAsync();
        void CommitTransaction();
        void RollbackTransaction();
        /// <summary>
        /// Takes the same server, instance and catalogue parts that TestConnectionAsync checks.
        /// </summary>
        void ChangeDbContext(string adresse_serveur, string instanceSql, string catalogue);
        string m_connectionString { get; set; }
    }

}
