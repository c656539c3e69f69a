/*
 * Plain data record for one connection-log row, holding a user id, an optional date, connection
 * text and a session index, with no logic.
 */
using System;

namespace BraleZo.Siteweb.Classe.Divers
{
    public class Journal_conn_index_session
    {
        public Int16 journal_conn_util_id { get; set; }
        public DateTime? journal_conn_date { get; set; }
        public string? journal_conn_connexion { get; set; }
        public Int32? journal_conn_index_session { get; set; }

    }
}
