using BraleZo.Siteweb.Classe.Divers;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Services
{
    /// <summary>
    /// Scoped per user session. It holds the connection string chosen at login, one shared
    /// connection used for transactions and RunSqlQueryAsync, and the current transaction. Every
    /// write first records the current site user in util_cour, through the same transaction when
    /// one is open.
    /// </summary>
    public class DataService : IDataService, IDisposable
    {
        /// <summary>
        /// Chaine de paramétrage du serveur SqlServer
        /// </summary>
        private string m_conf_connString;
        /// <summary>
        /// Chaine de connexion courante
        /// </summary>
        public string m_connectionString { get; set; }
        /// <summary>
        /// Objet connexion courant
        /// </summary>
        private SqlConnection m_connection;

        /// <summary>
        /// Objet transaction courant
        /// </summary>
        private SqlTransaction m_transaction;

        /// <summary>
        /// Propriété pour accéder à la transaction depuis l'extérieur
        /// </summary>
        public SqlTransaction m_currentTransaction
        {
            // Read-only access to the transaction, so callers can pass it to the overloads that
            // take a SqlTransaction.
            get => m_transaction;
        }

        /// <summary>
        /// Service pour la gestion des utilisateurs
        /// </summary>
        private readonly UtilisateurService m_utilisateurService;

        /// <summary>
        /// Service pour l'affichage dialog
        /// </summary>
        private readonly IDialogService m_dialog;
        /// <summary>
        /// Service pour accèder aux paramètres du site
        /// </summary>
        private readonly ParametresService m_parametreService;

        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// Only the user service, dialog service and HTTP context accessor are injected. The
        /// connection string stays empty until ChangeDbContext is called.
        /// </summary>
        public DataService(UtilisateurService service, IDialogService dialog, Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
            m_utilisateurService = service;
            m_dialog = dialog;
        }

        /// <summary>
        /// Méthode pour obtenir la connexion
        /// </summary>
        /// <returns>SqlConnection pour exécuter la query</returns>
        public SqlConnection GetConnection()
        {
            try
            {
                // A connection string is set only by ChangeDbContext. Before login this throws
                // instead of opening against an empty server.
                if (string.IsNullOrEmpty(m_connectionString))
                {
                    throw new InvalidOperationException("Connection string non renseigné.");
                }

                // A closed connection is replaced rather than reopened, so any transaction bound
                // to the old object is no longer reachable through m_connection.
                if (m_connection == null || m_connection.State == ConnectionState.Closed)
                {
                    m_connection = new SqlConnection(m_connectionString);
                }

                return m_connection;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Méthode pour executer une query
        /// </summary>
        /// <param name="query">requête sql</param>
        /// <param name="cancellationToken">Token d'annulation pour gérer l'timeout de requêtes</param>
        /// <returns>DataTable contenant le résultat de la requête</returns>
        public async Task<DataTable> RunSqlQueryAsync(string query, CancellationToken cancellationToken)
        {
            DataTable dataTable = new DataTable();

            try
            {
                // Utiliser GetConnection pour obtenir la connexion
                m_connection = GetConnection();

                // The connection is opened only after the command is built, and the token covers
                // both the open and the reader.
                using (var command = new SqlCommand(query, m_connection, m_transaction?.Connection == m_connection ? m_transaction : null))
                {
                    // Ouvrir la connexion de manière asynchrone avec le CancellationToken
                    if (m_connection.State != ConnectionState.Open)
                    {
                        await m_connection.OpenAsync(cancellationToken);
                    }

                    // Exécuter la requête de manière asynchrone avec le CancellationToken
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                    {
                        // Charger le résultat dans un DataTable
                        dataTable.Load(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation, is wrapped in a plain Exception, so
                // callers cannot catch OperationCanceledException here.
                throw new Exception("Une erreur s'est produite lors de l'exécution de la requête SQL.", ex);
            }
            finally
            {
                // Fermer la connexion si elle est ouverte et sans transaction en cours
                if (m_connection?.State == ConnectionState.Open && m_transaction?.Connection != m_connection)
                {
                    m_connection.Close();
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Méthode appelée depuis la page login. Permet de changer la connection string courante en fonction des paramètres saisis dans le login
        /// </summary>
        /// <param name="adresse_serveur"></param>
        /// <param name="instanceSql"></param>
        public void ChangeDbContext(string adresse_serveur, string instanceSql, string catalogue)
        {
            try
            {
                // The data source is "server\instance". For example "srv01" with instance
                // "SQLEXPRESS" gives "srv01\SQLEXPRESS". Windows authentication is used, so the
                // process identity must have access to the database. MARS allows several open
                // readers on one connection.
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = $"{adresse_serveur}\\{instanceSql}",
                    InitialCatalog = catalogue ?? string.Empty,
                    IntegratedSecurity = true,
                    MultipleActiveResultSets = true,
                    TrustServerCertificate = true
                };
                m_connectionString = builder.ConnectionString;


                // Stockez la chaîne de connexion dans la session.
                if (_httpContextAccessor.HttpContext?.Session.GetObjectFromJson<string>("ConnectionString") == null) //test is null
                {
                    _httpContextAccessor.HttpContext?.Session.SetObjectAsJson("ConnectionString", m_connectionString);
                }

                // m_conf_connString keeps a copy of the last string applied.
                m_conf_connString = m_connectionString;
            }
            catch (Exception ex)
            {
                throw new Exception("Le changement de DB a échoué", ex);
            }
        }

        /// <summary>
        /// Test la connection à la database avec les paramètres fournis
        /// </summary>
        /// <returns>True or false</returns>
        /// <exception cref="ArgumentException">Paramètres de connexion vides</exception>
        /// <exception cref="TimeoutException">Erreur lié au retour de la connection</exception>
        public async Task<bool> TestConnectionAsync(string adresse_serveur, string instanceSql, string catalogue, int timeoutMilliseconds)
        {
            // All three parts are required here, unlike ChangeDbContext, which accepts a null
            // catalogue.
            if (string.IsNullOrWhiteSpace(adresse_serveur) || string.IsNullOrWhiteSpace(instanceSql) || string.IsNullOrWhiteSpace(catalogue))
            {
                throw new ArgumentException("Les paramètres de connexion ne peuvent pas être vides.");
            }


            var connectionString = new SqlConnectionStringBuilder
            {
                DataSource = $"{adresse_serveur}\\{instanceSql}",
                InitialCatalog = catalogue,
                IntegratedSecurity = true,
                MultipleActiveResultSets = true,
                TrustServerCertificate = true,
                ConnectTimeout = timeoutMilliseconds / 1000
            }.ConnectionString;

            using (var conn = new SqlConnection(connectionString))
            {
                // The token source cancels OpenAsync after timeoutMilliseconds even if the driver
                // is still waiting.
                var cts = new CancellationTokenSource(timeoutMilliseconds);
                try
                {
                    await conn.OpenAsync(cts.Token); // Utilisez OpenAsync pour ne pas bloquer le thread UI
                    // Success only proves that the login can open the database. The connection is
                    // disposed right away and nothing is stored.
                    return true;
                }
                catch (SqlException sqlEx)
                {
                    // Capture des erreurs spécifiques à SQL pour un meilleur diagnostic
                    throw new TimeoutException("Erreur SQL lors de la tentative de connexion : " + sqlEx.Message);
                }
                catch (OperationCanceledException)
                {
                    // Capture de l'annulation due au timeout
                    throw new TimeoutException("Connexion annulée, délai d'attente dépassé.");
                }
                catch (Exception ex)
                {
                    // Capture d'autres exceptions générales
                    throw new TimeoutException("Erreur lors de la tentative de connexion : " + ex.Message);
                }
            }
        }

        //****************************************************//
        //                                                    //
        //           Méthode Query Multi BD/Uc                //
        //                                                    //
        //****************************************************//


        //QueryAsync

        /// <summary>
        /// Méthode pour exécuter une requête et récupérer une liste d'objets
        /// </summary>
        /// <param name="sql">La String Sql</param>
        /// <param name="param">le param facultatif</param>
        /// <param name="cts">Le token d'annulation</param>
        /// <typeparam name="T">Le type à retourner</typeparam>
        /// <returns>La liste des objets du type demandé</returns>
        public async Task<IEnumerable<T>> QueryAsync<T>(string sql, CancellationToken cts, object param = null)
        {
            try
            {
                // A request that is already cancelled returns an empty sequence without opening a
                // connection.
                if (cts.IsCancellationRequested)
                {
                    return Enumerable.Empty<T>();
                }

                // Each query gets its own connection, so concurrent queries never share
                // m_connection or the transaction.
                using (var conn = new SqlConnection(m_connectionString))
                {
                    await conn.OpenAsync(cts);

                    return await conn.QueryAsync<T>(new CommandDefinition(sql, param, cancellationToken: cts));
                }
            }
            catch (TaskCanceledException ex) when (!cts.IsCancellationRequested)
            {
                // Timeout causé par une cancellation non explicite
                throw new TimeoutException("La requête QueryAsync avec token de cancellation a échoué en raison d'un timeout", ex);
            }
            catch (TaskCanceledException)
            {
                // Endpoint déconnecté
                return Enumerable.Empty<T>();
            }

            catch (Exception ex)
            {
                throw new Exception("La requête QueryAsync avec token de cancellation a échoué", ex);
            }
        }

        public async Task<IEnumerable<T>> QueryAsync<T>(string sql, object param = null)
        {
            try
            {
                using (var conn = new SqlConnection(m_connectionString))
                {
                    await conn.OpenAsync();

                    // This overload has no token, so Constantes.m_timeOut_requete is the only
                    // limit on how long the command may run.
                    return await conn.QueryAsync<T>(new CommandDefinition(sql, param, commandTimeout: Constantes.m_timeOut_requete));
                }
            }
            catch (TimeoutException ex)
            {
                throw new TimeoutException("La requête QueryAsync a échoué en raison d'un timeout", ex);
            }
            catch (Exception ex)
            {
                throw new Exception("La requête QueryAsync a échoué", ex);
            }
        }

        //QueryFirstOrDefaultAsync

        /// <summary>
        /// Méthode pour exécuter une requête et récupérer le premier objet
        /// </summary>
        /// <param name="sql">La String Sql</param>
        /// <param name="param">le param facultatif</param>
        /// <param name="cts">Le token d'annulation</param>
        /// <typeparam name="T">Le type à retourner</typeparam>
        /// <returns>Le premier objet du type demandé ou la valeur par défaut</returns>
        public async Task<T> QueryFirstOrDefaultAsync<T>(string sql, CancellationToken cts, object param = null)
        {
            try
            {
                if (cts.IsCancellationRequested)
                {
                    return default(T);
                }

                using (var conn = new SqlConnection(m_connectionString))
                {

                    await conn.OpenAsync(cts);

                    // A cancelled caller gets default(T). For reference types this is null, so it
                    // cannot be told apart from "no row".
                    return await conn.QueryFirstOrDefaultAsync<T>(new CommandDefinition(sql, param, cancellationToken: cts));
                }
            }
            catch (TaskCanceledException ex) when (!cts.IsCancellationRequested)
            {
                // Timeout causé par une cancellation non explicite
                throw new TimeoutException("La requête QueryFirstOrDefaultAsync avec token de cancellation a échoué en raison d'un timeout", ex);
            }
            catch (TaskCanceledException)
            {
                // Endpoint déconnecté
                return default(T);
            }

            catch (Exception ex)
            {
                throw new Exception("La requête QueryFirstOrDefaultAsync avec token de cancellation a échoué", ex);
            }
        }

        public async Task<T> QueryFirstOrDefaultAsync<T>(string sql, object param = null)
        {
            try
            {
                // Without a token, only the command timeout limits the call.
                using (var conn = new SqlConnection(m_connectionString))
                {
                    await conn.OpenAsync();

                    var command = new CommandDefinition(sql, param, commandTimeout: Constantes.m_timeOut_requete);

                    return await conn.QueryFirstOrDefaultAsync<T>(command);
                }
            }
            catch (TimeoutException ex)
            {
                throw new TimeoutException("La requête QueryFirstOrDefaultAsync a échoué en raison d'un timeout", ex);
            }
            catch (Exception ex)
            {
                throw new Exception("La requête QueryFirstOrDefaultAsync a échoué", ex);
            }
        }

        //QueryMultipleAsync

        /// <summary>
        /// Méthode pour exécuter une requête SELECT
        /// </summary>
        /// <param name="sql">La requête Sql</param>
        /// <param name="param">le param facultatif</param>
        /// <param name="transaction">La transaction utilisé qui sera utilisée</param>
        /// <returns>GridReader</returns>
        public async Task<SqlMapper.GridReader> QueryMultipleAsync(string sql, CancellationToken cts, object param = null, SqlTransaction transaction = null)
        {
            try
            {
                // Callers must handle a null GridReader both here and on explicit cancellation
                // below.
                if (cts.IsCancellationRequested)
                {
                    return null;
                }

                // With a live transaction, the GridReader reads on the transaction's connection.
                // That connection stays open and belongs to the transaction owner, so it must not
                // be disposed here.
                if (transaction != null && transaction.Connection != null)
                {
                    var cmd = new CommandDefinition(sql, param, transaction: transaction, cancellationToken: cts);
                    return await transaction.Connection.QueryMultipleAsync(cmd);

                }

                // Dapper ouvre la connexion et la ferme quand le GridReader est libéré par l'appelant.
                var conn = new SqlConnection(m_connectionString);
                {
                    var command = new CommandDefinition(sql, param, commandTimeout: Constantes.m_timeOut_requete, cancellationToken: cts);
                    return await conn.QueryMultipleAsync(command);
                }
            }
            catch (TaskCanceledException ex) when (!cts.IsCancellationRequested)
            {
                // Timeout causé par une cancellation non explicite
                throw new TimeoutException("La requête QueryMultipleAsync avec token de cancellation a échoué en raison d'un timeout", ex);
            }
            catch (TaskCanceledException)
            {
                // Endpoint déconnecté
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception("La requête QueryMultipleAsync avec token de cancellation a échoué", ex);
            }


        }



        /// <summary>
        /// Méthode pour exécuter une requête SELECT
        /// </summary>
        /// <param name="sql">La requête Sql</param>
        /// <param name="param">le param facultatif</param>
        /// <param name="transaction">La transaction utilisé qui sera utilisée</param>
        /// <returns>GridReader</returns>
        public async Task<SqlMapper.GridReader> QueryMultipleAsync(string sql, object param = null, SqlTransaction transaction = null)
        {
            try
            {
                // Same rule as the cancellable overload: the transaction's connection is reused
                // and left open for the caller.
                if (transaction != null && transaction.Connection != null)
                {
                    var cmd = new CommandDefinition(sql, param,
                                transaction: transaction,
                                commandTimeout: Constantes.m_timeOut_requete);
                    return await transaction.Connection.QueryMultipleAsync(cmd);
                }

                // The non-transaction branch builds its own connection with the query timeout
                // applied. Dapper opens it and closes it when the caller disposes the GridReader.
                var conn = new SqlConnection(m_connectionString);
                {
                    var command = new CommandDefinition(sql, param, commandTimeout: Constantes.m_timeOut_requete);
                    return await conn.QueryMultipleAsync(command);
                }
            }
            catch (TimeoutException ex)
            {
                throw new TimeoutException("La requête QueryMultipleAsync a échoué en raison d'un timeout", ex);
            }
            catch (Exception ex)
            {
                throw new Exception("La requête QueryMultipleAsync a échoué", ex);
            }


        }

        //QueryDataTableAsync

        /// <summary>
        /// Méthode pour exécuter une requête et récupérer le résultat dans un DataTable
        /// </summary>
        /// <param name="sql">La String Sql</param>
        /// <param name="param">le param facultatif</param>
        /// <param name="cts">Le token d'annulation</param>
        /// <returns>DataTable</returns>
        public async Task<DataTable> QueryDataTableAsync(string sql, CancellationToken cts, object param = null)
        {
            try
            {
                // Unlike QueryAsync, a cancelled request gives null here, not an empty table.
                if (cts.IsCancellationRequested)
                {
                    return null;
                }

                DataTable dataTable = new DataTable();

                // Utiliser la transaction si elle est définie et que la connexion est valide
                if (m_transaction != null && m_transaction.Connection != null)
                {
                    using (var command = new SqlCommand(sql, m_transaction.Connection, m_transaction))
                    {
                        command.CommandTimeout = Constantes.m_timeOut_requete;

                        // Gérer les paramètres transmis via Dapper ou dictionnaire
                        if (param != null)
                        {
                            // Three parameter shapes are accepted: Dapper DynamicParameters, a
                            // string/object dictionary, or any object whose public properties
                            // become parameters by name. AddWithValue infers the SQL type from
                            // each value. Null values, whatever the shape, become DBNull.
                            if (param is DynamicParameters dynamicParameters)
                            {
                                foreach (var name in dynamicParameters.ParameterNames)
                                {
                                    command.Parameters.AddWithValue(name, dynamicParameters.Get<object>(name) ?? DBNull.Value);
                                }
                            }
                            else if (param is IDictionary<string, object> dictionary)
                            {
                                foreach (var kvp in dictionary)
                                {
                                    command.Parameters.AddWithValue(kvp.Key, kvp.Value ?? DBNull.Value);
                                }
                            }
                            else
                            {
                                foreach (var prop in param.GetType().GetProperties())
                                {
                                    command.Parameters.AddWithValue(prop.Name, prop.GetValue(param) ?? DBNull.Value);
                                }
                            }
                        }

                        using (var adapter = new SqlDataAdapter(command))
                        {
                            // Fill runs synchronously even though the method is async, so the
                            // token does not cancel the fetch itself.
                            adapter.Fill(dataTable);
                        }
                    }
                }
                else
                {
                    // Sinon, créer une connexion et exécuter sans transaction
                    using (var conn = new SqlConnection(m_connectionString))
                    {

                        // The token covers only the open. Fill below is not cancellable.
                        await conn.OpenAsync(cts);
                        using (var command = new SqlCommand(sql, conn))
                        {
                            command.CommandTimeout = Constantes.m_timeOut_requete;

                            // Gestion des paramètres transmis via Dapper ou dictionnaire
                            if (param != null)
                            {
                                if (param is DynamicParameters dynamicParameters)
                                {
                                    foreach (var name in dynamicParameters.ParameterNames)
                                    {
                                        command.Parameters.AddWithValue(name, dynamicParameters.Get<object>(name) ?? DBNull.Value);
                                    }
                                }
                                else if (param is IDictionary<string, object> dictionary)
                                {
                                    foreach (var kvp in dictionary)
                                    {
                                        command.Parameters.AddWithValue(kvp.Key, kvp.Value ?? DBNull.Value);
                                    }
                                }
                                else
                                {
                                    foreach (var prop in param.GetType().GetProperties())
                                    {
                                        command.Parameters.AddWithValue(prop.Name, prop.GetValue(param) ?? DBNull.Value);
                                    }
                                }
                            }

                            using (var adapter = new SqlDataAdapter(command))
                            {
                                adapter.Fill(dataTable);
                            }
                        }
                    }
                }

                return dataTable;
            }
            catch (TaskCanceledException ex) when (!cts.IsCancellationRequested)
            {
                // Timeout causé par une cancellation non explicite
                throw new TimeoutException("La requête QueryDataTableAsync avec token de cancellation a échoué en raison d'un timeout", ex);
            }
            catch (TaskCanceledException)
            {
                // Endpoint déconnecté
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception("La requête QueryDataTableAsync avec token de cancellation a échoué", ex);
            }
        }

        /// <summary>
        /// Méthode pour exécuter une requête et récupérer le résultat dans un DataTable
        /// </summary>
        /// <param name="sql">La String Sql</param>
        /// <param name="param">le param facultatif</param>
        /// <returns>DataTable</returns>
        public async Task<DataTable> QueryDataTableAsync(string sql, object param = null)
        {
            try
            {
                DataTable dataTable = new DataTable();

                // Utiliser la transaction si elle est définie et que la connexion est valide
                if (m_transaction != null && m_transaction.Connection != null)
                {
                    // Same transaction rule as the cancellable overload. The connection belongs to
                    // the transaction and is not closed here.
                    using (var command = new SqlCommand(sql, m_transaction.Connection, m_transaction))
                    {
                        command.CommandTimeout = Constantes.m_timeOut_requete;

                        // Gérer les paramètres transmis via Dapper ou dictionnaire
                        if (param != null)
                        {
                            // Same three parameter shapes, with the same DBNull substitution.
                            if (param is DynamicParameters dynamicParameters)
                            {
                                foreach (var name in dynamicParameters.ParameterNames)
                                {
                                    command.Parameters.AddWithValue(name, dynamicParameters.Get<object>(name) ?? DBNull.Value);
                                }
                            }
                            else if (param is IDictionary<string, object> dictionary)
                            {
                                foreach (var kvp in dictionary)
                                {
                                    command.Parameters.AddWithValue(kvp.Key, kvp.Value ?? DBNull.Value);
                                }
                            }
                            else
                            {
                                foreach (var prop in param.GetType().GetProperties())
                                {
                                    command.Parameters.AddWithValue(prop.Name, prop.GetValue(param) ?? DBNull.Value);
                                }
                            }
                        }

                        using (var adapter = new SqlDataAdapter(command))
                        {
                            adapter.Fill(dataTable);
                        }
                    }
                }
                else
                {
                    // Sinon, créer une connexion et exécuter sans transaction
                    using (var conn = new SqlConnection(m_connectionString))
                    {

                        // This overload is limited only by the command timeout on each command.
                        await conn.OpenAsync();
                        using (var command = new SqlCommand(sql, conn))
                        {
                            command.CommandTimeout = Constantes.m_timeOut_requete;

                            // Gestion des paramètres transmis via Dapper ou dictionnaire
                            if (param != null)
                            {
                                if (param is DynamicParameters dynamicParameters)
                                {
                                    foreach (var name in dynamicParameters.ParameterNames)
                                    {
                                        command.Parameters.AddWithValue(name, dynamicParameters.Get<object>(name) ?? DBNull.Value);
                                    }
                                }
                                else if (param is IDictionary<string, object> dictionary)
                                {
                                    foreach (var kvp in dictionary)
                                    {
                                        command.Parameters.AddWithValue(kvp.Key, kvp.Value ?? DBNull.Value);
                                    }
                                }
                                else
                                {
                                    foreach (var prop in param.GetType().GetProperties())
                                    {
                                        command.Parameters.AddWithValue(prop.Name, prop.GetValue(param) ?? DBNull.Value);
                                    }
                                }
                            }

                            using (var adapter = new SqlDataAdapter(command))
                            {
                                adapter.Fill(dataTable);
                            }
                        }
                    }
                }

                return dataTable;
            }
            catch (TimeoutException ex)
            {
                throw new TimeoutException("La requête QueryDataTableAsync a échoué en raison d'un timeout", ex);
            }
            catch (Exception ex)
            {
                throw new Exception("La requête QueryDataTableAsync a échoué", ex);
            }
        }






        //****************************************************//
        //                                                    //
        //             Méthode Execute BD/Uc                  //
        //                                                    //
        //****************************************************//

        //ExecuteAsync

        /// <summary>
        /// Méthode pour exécuter une commande sql
        /// </summary>
        /// <param name="sql">La String Sql</param>
        /// <param name="param">le param facultatif</param>
        /// <param name="cts">Le token d'annulation</param>
        /// <param name="transaction">La transaction</param>
        /// <returns>retourne un entier qui réprésente le nombre de ligne affectées</returns>
        /// 
        public async Task<int> ExecuteAsync(string sql, CancellationToken cts, object param = null, SqlTransaction transaction = null)
        {
            try
            {
                // Cancelling before any work avoids stamping the user for a write that will not
                // happen.
                if (cts.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Le CancellationToken a été annulé explicitement avant l'exécution.");
                }

                // The user is recorded before the command itself. When a transaction is open, the
                // UPDATE is enlisted in it, so a rollback also undoes the user stamp. Without a
                // transaction it goes through m_connection, which UpdateUtilCour opens if it is
                // closed. It needs m_utilisateurService.utilisateur to be set, otherwise this line
                // throws and the command never runs.
                await UpdateUtilCour(m_utilisateurService.utilisateur.util_site_id, m_transaction?.Connection ?? GetConnection(), cts, transaction ?? m_transaction);

                // The service-level transaction wins over the transaction argument. Once that
                // transaction has been committed or rolled back, SqlTransaction.Connection returns
                // null, so this test falls through to a fresh connection.
                if (m_transaction != null && m_transaction.Connection != null)
                {
                    var cmd = new CommandDefinition(sql, param,
                                transaction: m_transaction,
                                commandTimeout: Constantes.m_timeOut_requete,
                                cancellationToken: cts);
                    return await m_transaction.Connection.ExecuteAsync(cmd);
                }

                // This is a short-lived connection of its own, disposed in the finally block
                // whether the command succeeds or throws.
                var conn = new SqlConnection(m_connectionString);
                try
                {
                    await conn.OpenAsync(cts);

                    var command = new CommandDefinition(sql, param,
                                transaction: transaction,
                                commandTimeout: Constantes.m_timeOut_requete,
                                cancellationToken: cts);

                    return await conn.ExecuteAsync(command);
                }
                finally
                {
                    conn.Dispose();
                }
            }
            catch (DbUpdateException dbEx)
            {
                string errorMessage;

                if (dbEx.InnerException is SqlException sqlEx)
                {
                    // SQL Server error 229 means permission denied on an object. It gets its own
                    // readable message; every other SqlException passes its own text through.
                    if (sqlEx.Number == 229)
                    {
                        errorMessage = "Erreur : Autorisation refusée. Votre base de données n'a pas les droits nécessaires.";
                    }
                    else
                    {
                        errorMessage = $"Erreur SQL : {sqlEx.Message}"; // Message SQL si c'est une autre erreur SQL
                    }
                }
                else
                {
                    errorMessage = $"Erreur de mise à jour : {dbEx.Message}";
                }

                throw new Exception(errorMessage, dbEx);
            }
            catch (OperationCanceledException ex) when (!cts.IsCancellationRequested)
            {
                throw new TimeoutException("La requête ExecuteAsync a échoué en raison d'un timeout.", ex);
            }
            catch (OperationCanceledException ex)
            {
                throw new OperationCanceledException("Le CancellationToken a été annulé explicitement.", ex);
            }
            catch (TimeoutException ex)
            {
                throw new TimeoutException("La requête ExecuteAsync a échoué en raison d'un timeout.", ex);
            }
            catch (Exception ex)
            {
                throw new Exception("La requête ExecuteAsync a échoué", ex);
            }
        }


        /// <summary>
        /// Méthode pour exécuter une commande sql
        /// </summary>
        /// <param name="sql">La String Sql</param>
        /// <param name="param">le param facultatif</param>
        /// <param name="transaction">La transaction</param>
        /// <returns>retourne un entier qui réprésente le nombre de ligne affectées</returns>
        public async Task<int> ExecuteAsync(string sql, object param = null, SqlTransaction transaction = null)
        {
            try
            {
                // Same ordering as the cancellable overload: the current user is stamped first,
                // inside the open transaction if there is one, before the command runs.
                await UpdateUtilCour(m_utilisateurService.utilisateur.util_site_id, m_transaction?.Connection ?? GetConnection(), transaction ?? m_transaction);

                if (m_transaction != null && m_transaction.Connection != null)
                {
                    var cmd = new CommandDefinition(sql, param,
                                transaction: m_transaction,
                                commandTimeout: Constantes.m_timeOut_requete);
                    return await m_transaction.Connection.ExecuteAsync(cmd);
                }


                // This branch passes the caller's transaction to a freshly opened connection. With
                // no transaction argument, it runs in autocommit.
                using (var conn = new SqlConnection(m_connectionString))
                {

                    await conn.OpenAsync();

                    var command = new CommandDefinition(sql, param, commandTimeout: Constantes.m_timeOut_requete, transaction: transaction);
                    return await conn.ExecuteAsync(command);
                }
            }
            catch (DbUpdateException dbEx)
            {
                string errorMessage;

                if (dbEx.InnerException is SqlException sqlEx)
                {
                    if (sqlEx.Number == 229)
                    {
                        // Same mapping of error 229 as in the cancellable overload.
                        errorMessage = "Erreur : Autorisation refusée. Votre base de données n'a pas les droits nécessaires.";
                    }
                    else
                    {
                        errorMessage = $"Erreur SQL : {sqlEx.Message}"; // Message SQL si c'est une autre erreur SQL
                    }
                }
                else
                {
                    errorMessage = $"Erreur de mise à jour : {dbEx.Message}";
                }

                // Relancer une exception plus claire pour le client
                throw new Exception(errorMessage, dbEx);
            }
            catch (TimeoutException ex)
            {
                throw new TimeoutException("La requête ExecuteAsync a échoué en raison d'un timeout", ex);
            }
            catch (Exception ex)
            {
                throw new Exception("La requête ExecuteAsync a échoué", ex);
            }
        }

        /// <summary>
        /// Permet de mettre à jour la table de la BD_UC sur l'utilisateur courant
        /// </summary>
        /// <param name="util_id"></param>
        /// <param name="conn"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public async Task UpdateUtilCour(short? util_id, SqlConnection conn, CancellationToken cts, SqlTransaction transaction = null)
        {
            try
            {
                // Ouvre la connexion si elle est fermée
                if (conn.State != ConnectionState.Open)
                {
                    await conn.OpenAsync(cts);
                }

                // TOP (1) assumes util_cour holds a single row for the session. If the table is
                // empty, nothing is updated and no error is raised.
                string sql = "UPDATE TOP (1) util_cour SET uc_id = @util_id";
                var cmd = new CommandDefinition(sql, new { util_id }, transaction: transaction, commandTimeout: Constantes.m_timeOut_requete);

                // Exécute la mise à jour de l'utilisateur courant
                await conn.ExecuteAsync(cmd);
            }
            catch (DbUpdateException dbEx)
            {
                string errorMessage;

                if (dbEx.InnerException is SqlException sqlEx)
                {
                    // Same mapping of error 229 as in ExecuteAsync, so a missing right on
                    // util_cour reads the same as one on the target table.
                    if (sqlEx.Number == 229)
                    {
                        errorMessage = "Erreur : Autorisation refusée. Votre base de données n'a pas les droits nécessaires.";
                    }
                    else
                    {
                        errorMessage = $"Erreur SQL : {sqlEx.Message}";
                    }
                }
                else
                {
                    errorMessage = $"Erreur de mise à jour : {dbEx.Message}";
                }

                // Relance une exception plus claire pour le client
                throw new Exception(errorMessage, dbEx);
            }
            catch (TaskCanceledException ex) when (!cts.IsCancellationRequested)
            {
                throw new TimeoutException("La mise à jour de l'utilisateur courant avec token de cancellation a échoué en raison d'un timeout", ex);
            }
            catch (TaskCanceledException)
            {
                // Endpoint déconnecté

            }
            catch (Exception ex)
            {
                throw new Exception("La mise à jour de l'utilisateur courant avec token de cancellation a échoué", ex);
            }
        }


        /// <summary>
        /// Token-less twin of the method above, used by the ExecuteAsync overload without a token.
        /// It is limited only by Constantes.m_timeOut_requete.
        /// </summary>
        public async Task UpdateUtilCour(short? util_id, SqlConnection conn, SqlTransaction transaction = null)
        {
            try
            {
                // Ouvre la connexion si elle est fermée
                if (conn.State != ConnectionState.Open)
                {
                    await conn.OpenAsync();
                }

                string sql = "UPDATE TOP (1) util_cour SET uc_id = @util_id";
                var cmd = new CommandDefinition(sql, new { util_id }, transaction: transaction, commandTimeout: Constantes.m_timeOut_requete);

                // Exécute la mise à jour de l'utilisateur courant
                await conn.ExecuteAsync(cmd);
            }
            catch (DbUpdateException dbEx)
            {
                string errorMessage;

                if (dbEx.InnerException is SqlException sqlEx)
                {
                    if (sqlEx.Number == 229)
                    {
                        errorMessage = "Erreur : Autorisation refusée. Votre base de données n'a pas les droits nécessaires.";
                    }
                    else
                    {
                        errorMessage = $"Erreur SQL : {sqlEx.Message}";
                    }
                }
                else
                {
                    errorMessage = $"Erreur de mise à jour : {dbEx.Message}";
                }

                // Relance une exception plus claire pour le client
                throw new Exception(errorMessage, dbEx);
            }
            catch (TimeoutException ex)
            {
                throw new TimeoutException("La mise à jour de l'utilisateur courant a échoué en raison d'un timeout", ex);
            }
            catch (Exception ex)
            {
                throw new Exception("La mise à jour de l'utilisateur courant a échoué", ex);
            }
        }



        //****************************************************//
        //                                                    //
        //             Utilisation des transactions           //
        //                                                    //
        //****************************************************//
        /// <summary>
        /// Méthode pour initialiser la transaction
        /// </summary>
        /// <returns></returns>
        public async Task BeginTransactionAsync()
        {
            try
            {
                // A disposed or closed m_connection that is not null is reused and reopened. A new
                // one is created only when none exists.
                if (m_connection == null)
                {
                    m_connection = new SqlConnection(m_connectionString);
                }

                if (m_connection.State != ConnectionState.Open)
                {
                    await m_connection.OpenAsync();
                }

                // BeginTransactionAsync returns DbTransaction, and the cast is needed so the
                // Dapper commands and the Connection checks use SqlTransaction.
                m_transaction = (SqlTransaction)await m_connection.BeginTransactionAsync();
            }
            catch (Exception ex)
            {
                throw new Exception("Échec lors de l'initialisation de la transaction", ex);
            }
        }

        /// <summary>
        /// Méthode pour commit la transaction
        /// </summary>
        public void CommitTransaction()
        {
            try
            {
                // Commit and then Close. The m_transaction reference is kept, but its Connection
                // becomes null, which is what the "Connection != null" tests elsewhere rely on to
                // stop using it.
                m_transaction?.Commit();
                // m_connection is not null-checked here, so calling this before any transaction or
                // connection exists throws.
                m_connection.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("Échec lors du commit de la transaction", ex);
            }
        }

        /// <summary>
        /// Méthode pour rollback la transaction
        /// </summary>
        public void RollbackTransaction()
        {
            try
            {
                // Both steps are null-safe, so calling this with no transaction started is
                // harmless.
                m_transaction?.Rollback();
                m_connection?.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("Échec lors du rollback de la transaction", ex);
            }
        }

        // Pour libérer les ressources de la base de données
        public void Dispose()
        {
            // The transaction is disposed before its connection. Disposing a transaction that is
            // still pending rolls it back.
            m_transaction?.Dispose();
            m_connection?.Dispose();
        }

    }
}
