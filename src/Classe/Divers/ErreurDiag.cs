/*
 * Runs a fixed series of accounting consistency checks against the database and collects every
 * result in one flat list of ErreurDiag rows for display. Most checks add a title row first, then
 * one detail row per anomaly, and set the title's Resultat to "OK" or "KO" once their rows have
 * been read. Each check catches its own exceptions and shows them through
 * ClassErreur.AfficheErreur, so later checks still run; a title added before the failure keeps a
 * null Resultat. Amounts are signed debit-positive throughout: a 'D' line adds ec_montant and any
 * other line subtracts it. The static dat_deb_cont field is shared state: Factures_achats_double
 * sets it and Controle_montants_factures_achats_compta reads it, so their call order matters.
 */
using BraleZo.Siteweb.Services;
using Dapper;
using Microsoft.AspNetCore.Components.Forms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using MudBlazor;



namespace BraleZo.Siteweb.Classe.Divers
{
    /// <summary>
    /// One row of the diagnostic report. Title rows carry a Resultat of "OK" or "KO"; detail rows
    /// and the database size row only carry Libelle.
    /// </summary>
    public class ErreurDiag
    {
        /// <summary>
        /// texte de l'erreur
        /// </summary>
        public string Libelle { get; set; }
        /// <summary>
        /// "Ok" ou "KO"
        /// </summary>
        public string Resultat { get; set; }

        /// <summary>
        /// Start date for the purchase-invoice checks. Being static, it is shared by every caller
        /// in the process. Factures_achats_double overwrites it with the start of the open exercise
        /// when one exists, and that value stays in place for later runs.
        /// </summary>
        private static DateTime dat_deb_cont = Convert.ToDateTime("01/01/2011");

        /// <summary>
        ///  Retourne une liste de string de diagonostic des erreurs erreurs
        /// </summary>
        /// <param name="dataService"> accès aux données</param>
        /// <param name="dialogService"> service d'affichage des erreurs</param>
        /// <returns></returns>
        public static async Task<List<ErreurDiag>> CherCherErreurs(IDataService dataService, IDialogService dialogService)
        {

            // The list is filled in place by each check and is returned from both paths, so a
            // failure still returns whatever rows were already added.
            List<ErreurDiag> erreurs = new List<ErreurDiag>();

            try
            {

                // Adds a single size row with no Resultat, so it is not counted as a pass or a
                // failure.
                await TailleBD(erreurs, dataService, dialogService);

                // Passing false makes the check add one detail row per unbalanced journal and
                // date, rather than only setting the title result.
                await Equilibre_journaux(erreurs, dataService, dialogService, false);
                await solde_ajx_gene(erreurs, dataService, dialogService);
                await Solde_ajx_aux(erreurs, dataService, dialogService);

                // Lettering checks: every group of lines sharing a lettering code on an account or
                // client must net to zero.
                await Equilibre_lettrage_gene(erreurs, dataService, dialogService);
                await Equilibre_lettrage_cli(erreurs, dataService, dialogService);

                // Cross-checks between subledgers and the general ledger: client centralising
                // accounts, fixed assets, accounts 58 and the cash accounts.
                await Diff_centr_cli(erreurs, dataService, dialogService);
                await Diff_compta_immo(erreurs, dataService, dialogService);
                await Solde_58(erreurs, dataService, dialogService);
                await Solde_53(erreurs, dataService, dialogService);

                // Factures_achats_double must run before the amount control because it sets
                // dat_deb_cont, which the amount control uses as its lower date bound.
                await Factures_achats_double(erreurs, dataService, dialogService);
                await Controle_montants_factures_achats_compta(erreurs, dataService, dialogService);

                return erreurs;

            }
            catch (Exception ex)
            {
                // Because every check catches its own exceptions, this only shows an error raised
                // outside them.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);

                return erreurs;
            }
        }

        /// <summary>
        /// Taile de la base, dispo sur le th
        /// </summary>
        /// <param name="erreurs"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        static async Task TailleBD(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {

            // Sizes in kilobytes, built from the two queries below. Both stay 0 when a query
            // returns null or no rows.
            long tbd = 0;
            long tlog = 0;
            string sql = "";
            DataTable dt;

            try
            {

                // sys.database_files reports size in 8 KB pages, so size * 8 gives kilobytes. Rows
                // with a null type_desc are counted as data files.
                sql = "SELECT size * 8 as tbd FROM sys.database_files WHERE (type_desc is null or type_desc <> 'LOG')";
                dt = await dataService.QueryDataTableAsync(sql);

                if (dt != null)
                {
                    // When several data files are returned, each row overwrites tbd, so the last
                    // row read is the value kept.
                    foreach (DataRow row in dt.Rows)
                    {
                        tbd = Convert.ToInt64(row["tbd"]);
                    }
                }

                sql = "SELECT size *8 as tlog FROM sys.database_files WHERE type_desc = 'LOG'";
                dt = await dataService.QueryDataTableAsync(sql);

                if (dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        tlog = Convert.ToInt64(row["tlog"]);
                    }
                }

                // tbd / 1000 is long division and truncates before the decimal division by 1024.
                // For example, 2,049,999 KB gives 2049, then 2049 / 1024 rounds to 2.00.
                decimal mba = Math.Round((decimal)(tbd / 1000) / 1024, 2, MidpointRounding.AwayFromZero);

                decimal mba_log = Math.Round((decimal)(tlog / 1000) / 1024, 2, MidpointRounding.AwayFromZero);
                ErreurDiag err = new ErreurDiag { Libelle = "Taille BD : " + mba.ToString() + "  log : " + mba_log.ToString() };

                erreurs.Add(err);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Equilibre des jornaux
        /// </summary>
        /// <param name="erreurs"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <param name="corrige">booleen indiquant si on renvoie la solution (vrai) ou
        /// les anomalies )faux)</param>
        /// <returns></returns>
        static async Task Equilibre_journaux(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService, Boolean corrige)
        {

            try
            {

                // The title row is added before the query, so it stays in the list without a
                // Resultat if the query throws.
                ErreurDiag errtitre = new ErreurDiag { Libelle = "Equilibre journaux" };
                erreurs.Add(errtitre);
                // Total d'un journal par exercice = 0
                string sql = "select ec_journal as journal ,ec_date_ecr as date,  sum(case when ec_deb_cred='D' then ec_montant else -ec_montant end ) as Deb  from ecriture_comptable  where ((ec_lt<>'X' and ec_lt<>'J') or ec_lt is null or ec_lt='' or ec_lt=' ' or ec_lt='A')  and ec_exo_cpt is null  group by ec_journal,ec_date_ecr,ec_exo_cpt  order by ec_journal,ec_date_ecr";

                string sql2 = "insert into ecriture_comptable  (ec_poste,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle, ec_ref,ec_montant,ec_deb_cred,ec_lettrage,ec_date_let,ec_util, ec_date_util,ec_exo_cpt,ec_ag,ec_lt,ec_date_valid,ec_num_ecr,ec_date_piece ) values (@ec_poste,@ec_date_ecr,@ec_journal,@ec_code_ana,@ec_libelle, @ec_ref,@ec_montant,@ec_deb_cred,@ec_lettrage,@ec_date_let,@ec_util, @ec_date_util,@ec_exo_cpt,@ec_ag,@ec_lt,@ec_date_valid,@ec_num_ecr,@ec_date_ecr )";
                var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                DataTable dt;

                // Net balance per journal, date and exercise for lines with no ec_exo_cpt. Lines
                // lettered 'J' or 'X' are left out; null, blank and 'A' codes are kept. A balanced
                // journal day sums to zero.
                dt = await dataService.QueryDataTableAsync(sql);

                if (dt != null)
                {
                    Boolean res = true;
                    foreach (DataRow row in dt.Rows)
                    {

                        // A blank string stands for a null sum, which is treated as balanced. For
                        // example, a day with 100 debit and 80 credit gives Deb = 20 and is
                        // reported.
                        if (row["Deb"].ToString().Trim() != "" && Convert.ToDecimal(row["Deb"]) != 0)
                        {
                            res = false;
                            // With corrige set, anomalies only turn the title to KO and no detail
                            // rows are added.
                            if (!corrige)
                            {
                                string lib = row["journal"].ToString() + " " + Convert.ToDateTime(row["date"]).ToShortDateString() + " : Solde débiteur : " + row["Deb"].ToString();

                                ErreurDiag err = new ErreurDiag { Libelle = lib };
                                erreurs.Add(err);

                            }

                        }



                    }

                    // When dt is null, neither branch runs and Resultat stays null.
                    if (res)
                    {
                        errtitre.Resultat = "OK";
                    }
                    else
                    { errtitre.Resultat = "KO"; }

                }
            }

            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }


        /// <summary>
        ///  Justification des A-nouveaux : solde A = J + X en compta générale
        /// </summary>
        /// <param name="erreurs"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        static async Task solde_ajx_gene(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {
            // For each account, three separate net balances: lines lettered 'A', 'J' and 'X'.
            // Every other code contributes 0. Only lines with no ec_exo_cpt are summed.
            string sql = "select ec_poste,  sum(case when ec_deb_cred='D' and ec_lt='A' then ec_montant" +
                        " when  ec_deb_cred='C' and ec_lt='A' then -ec_montant else 0 end) AS A,  sum(case when ec_deb_cred='D' and ec_lt='J' then ec_montant" +
                        " when  ec_deb_cred='C' and ec_lt='J' then -ec_montant else 0 end) AS J,  sum(case when ec_deb_cred='D' and ec_lt='X' then ec_montant" +
                        " when  ec_deb_cred='C' and ec_lt='X' then -ec_montant else 0 end) AS X  from ecriture_comptable  where ec_exo_cpt is null  group by  ec_poste order by ec_poste ";
            try
            {

                ErreurDiag errtitre = new ErreurDiag { Libelle = "Justification des AN Solde A=JX compta géné" };
                erreurs.Add(errtitre);
                var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));


                DataTable dt = await dataService.QueryDataTableAsync(sql);

                bool res = true;
                foreach (DataRow dr in dt.Rows)
                {
                    decimal A = 0;
                    decimal J = 0;
                    decimal X = 0;
                    // A DBNull value prints as an empty string, so a blank value is read as 0
                    // rather than passed to Convert.ToDecimal.
                    if (dr["A"].ToString().Trim() != "")
                        A = Convert.ToDecimal(dr["A"]);
                    if (dr["J"].ToString().Trim() != "")
                        J = Convert.ToDecimal(dr["J"]);
                    if (dr["X"].ToString().Trim() != "")
                        X = Convert.ToDecimal(dr["X"]);

                    // The 'A' balance must equal the sum of 'J' and 'X'. For example, A=500,
                    // J=300, X=200 passes; A=500, J=300, X=150 adds a row for that account and
                    // marks the title KO.
                    if (A != J + X)
                    {
                        res = false;

                        ErreurDiag err = new ErreurDiag();
                        err.Libelle = dr["ec_poste"].ToString() + " :  A=" + A.ToString() + " ; J=" + J.ToString() + " ; X=" + X.ToString();
                        erreurs.Add(err);
                    }
                }

                if (res)
                {
                    errtitre.Resultat = "OK";
                }
                else
                    errtitre.Resultat = "KO";



            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Justification des A-nouveaux : solde A = J + X des écritures clients
        /// </summary>
        /// <param name="erreurs"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        static async Task Solde_ajx_aux(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {
            try
            {

                ErreurDiag errtitre = new ErreurDiag { Libelle = "Justification des AN Solde A=JX écritures clients" };
                erreurs.Add(errtitre);
                // Same A = J + X rule as the general-ledger version, grouped by client over
                // ecriture_client instead of by account.
                string sql = "select ec_client,  sum(case when ec_deb_cred='D' and ec_lt='A' then ec_montant" +
                        " when  ec_deb_cred='C' and ec_lt='A' then -ec_montant else 0 end) AS A,  sum(case when ec_deb_cred='D' and ec_lt='J' then ec_montant" +
                        " when  ec_deb_cred='C' and ec_lt='J' then -ec_montant else 0 end) AS J,  sum(case when ec_deb_cred='D' and ec_lt='X' then ec_montant" +
                        " when  ec_deb_cred='C' and ec_lt='X' then -ec_montant else 0 end) AS X  from ecriture_client  where ec_exo_cpt is null  group by  ec_client order by ec_client ";




                var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                DataTable dt = await dataService.QueryDataTableAsync(sql);


                bool res = true;
                foreach (DataRow dr in dt.Rows)
                {
                    decimal A = 0;
                    decimal J = 0;
                    decimal X = 0;
                    if (dr["A"].ToString().Trim() != "")
                        A = Convert.ToDecimal(dr["A"]);
                    if (dr["J"].ToString().Trim() != "")
                        J = Convert.ToDecimal(dr["J"]);
                    if (dr["X"].ToString().Trim() != "")
                        X = Convert.ToDecimal(dr["X"]);

                    // Exact decimal equality, with no tolerance. For example, A=120.00 with
                    // J=100.00 and X=19.99 is reported.
                    if (A != J + X)
                    {
                        res = false;

                        ErreurDiag err = new ErreurDiag();
                        err.Libelle = "Client " + dr["ec_client"].ToString() + " :  A=" + A.ToString() + " ; J=" + J.ToString() + " ; X=" + X.ToString();
                        erreurs.Add(err);
                    }
                }
                if (res)
                {
                    errtitre.Resultat = "OK";
                }
                else
                    errtitre.Resultat = "KO";

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        // Equilibre des lettrages
        /// <summary>
        /// Equilibre des lettrages
        /// </summary>
        /// <param name="erreurs"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        static async Task Equilibre_lettrage_gene(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {

            // Groups lettered lines by account and code, excluding null codes and 'P'. SQL Server
            // pads trailing spaces when comparing strings, so the two-space literal also excludes
            // empty and single-space codes.
            string sql = "select ec_poste ,ec_lettrage,  sum(case when ec_deb_cred='D' then ec_montant else -ec_montant end ) as Deb  from ecriture_comptable  where  ec_lettrage is not null and ec_lettrage<>'  ' and ec_lettrage<>'P' and   ec_exo_cpt is null  group by ec_poste,ec_lettrage  order by ec_poste";

            try
            {

                ErreurDiag errtitre = new ErreurDiag { Libelle = "Equilibre Lettrage compta" };
                erreurs.Add(errtitre);
                var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));


                DataTable dt;

                dt = await dataService.QueryDataTableAsync(sql);


                bool res = true;
                foreach (DataRow dr in dt.Rows)
                {

                    // Any non-zero sum means that lettering group does not balance. The amount
                    // shown is the debit-positive net, so a credit surplus appears as a negative
                    // value.
                    if (dr["Deb"].ToString().Trim() != "" && Convert.ToDecimal(dr["Deb"]) != 0)
                    {
                        res = false;

                        string lib = dr["ec_poste"].ToString() + " " + dr["ec_lettrage"].ToString() + " : Solde débiteur : " + dr["Deb"].ToString();

                        ErreurDiag err = new ErreurDiag { Libelle = lib };
                        erreurs.Add(err);

                    }

                }

                if (res)
                {
                    errtitre.Resultat = "OK";
                }
                else
                    errtitre.Resultat = "KO";



            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }
        /// <summary>
        /// Equilibre des lettrage clients
        /// </summary>
        /// <param name="erreurs"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        static async Task Equilibre_lettrage_cli(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {
            // Same lettering balance rule as the general-ledger check, applied to the client
            // ledger grouped by client and code.
            string sql = "select ec_client ,ec_lettrage,  sum(case when ec_deb_cred='D' then ec_montant else -ec_montant end ) as Deb  from ecriture_client  where  ec_lettrage is not null and ec_lettrage<>'  ' and ec_lettrage<>'P' and   ec_exo_cpt is null  group by ec_client,ec_lettrage  order by ec_client";

            try
            {

                ErreurDiag errtitre = new ErreurDiag { Libelle = "Equilibre Lettrage clients" };
                erreurs.Add(errtitre);
                var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                DataTable dt;

                dt = await dataService.QueryDataTableAsync(sql);

                bool res = true;
                foreach (DataRow dr in dt.Rows)
                {

                    // For example, client 42 with code AB holding a 50 debit and a 30 credit nets
                    // 20 and is reported as "Client 42 AB : Solde débiteur : 20".
                    if (dr["Deb"].ToString().Trim() != "" && Convert.ToDecimal(dr["Deb"]) != 0)
                    {
                        res = false;

                        string lib = "Client " + dr["ec_client"].ToString() + " " + dr["ec_lettrage"].ToString() + " : Solde débiteur : " + dr["Deb"].ToString();

                        ErreurDiag err = new ErreurDiag { Libelle = lib };
                        erreurs.Add(err);

                    }

                }

                if (res)
                {
                    errtitre.Resultat = "OK";
                }
                else
                    errtitre.Resultat = "KO";



            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }
        /// <summary>
        /// diff centralisateur (411xx) / document clients
        /// </summary>
        /// <param name="erreurs"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        static async Task Diff_centr_cli(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {
            try
            {

                ErreurDiag errtitre = new ErreurDiag { Libelle = "Différences centralisateur / clients" };
                erreurs.Add(errtitre);

                var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));


                //  determination si comptabilité de caisse ou non
                Boolean caisse = true;
                // Reads the cash-accounting flag from the parametrage row with the highest
                // param_id.
                string sql = "select param_caisse from parametrage where param_id in (select max(param_id) from parametrage)";

                DataTable dt;
                dt = await dataService.QueryDataTableAsync(sql);


                // Only "P", in any case, turns cash mode off. A missing row or any other value
                // keeps cash mode on, which adds the date limits below.
                if (dt.Rows.Count > 0 && dt.Rows[0]["param_caisse"].ToString().ToUpper() == "P")
                    caisse = false;

                //  ecart géné - clients
                sql = "select ec_poste , sum(case when a.ec_deb_cred='D' then a.ec_montant else -a.ec_montant end) as deb_gene, ";
                // on suprime les factures cloturées
                sql += " (select sum(v_ht+v_tva) from vente join caisse on v_caisse=cais_id and cais_date_cloture is not null " +
                        " where v_bl is not null and v_fac is null) as deb_vente, ";

                // deb_cli is the client-ledger balance of every client whose client_credit row
                // points to the account being grouped, excluding 'J' and 'X' lines. deb_vente is
                // not correlated to the account, so the same sales total appears on every row.
                sql += " (select sum(case when b.ec_deb_cred='D' then b.ec_montant else -b.ec_montant end) from " +
                              " ecriture_client as b join client_credit on cc_id=b.ec_client and cc_poste=ec_poste " +
                              " and b.ec_exo_cpt is null " +
                              " and (( ec_lt<>'J' and ec_lt<>'X') or ec_lt is null) ";
                // In cash mode, client lines are limited to the end of the latest closed cash
                // session, so open sessions are not counted.
                if (caisse)
                    sql += " and b.ec_date_ecr <= (select max(cais_fin) from caisse where cais_date_cloture is not null)";
                sql += ")  as deb_cli " +

                    " from ecriture_comptable as a where ec_poste in (select cc_poste from client_credit) " +
                   " and ec_exo_cpt is null  ";
                if (caisse)
                    sql += " and ec_date_ecr <= (select max(cais_fin) from caisse where cais_date_cloture is not null)";
                sql += " group by ec_poste  order by ec_poste ";


                // Stays empty in non-cash mode, where the query above has no parameters.
                var parameters = new DynamicParameters();

                // In cash mode the query above is replaced entirely by this version, which cuts
                // off at the first day of the current month instead of at the last closed cash
                // session.
                if (caisse)
                {
                    // Moves back to the first of the month. For example, on the 17th, AddDays(-17
                    // + 1) goes back 16 days. On the 1st, the date is left unchanged.
                    DateTime dmois = DateTime.Today;
                    if (dmois.Day > 1)
                    {
                        dmois = (dmois.AddDays(-dmois.Day + 1));
                    }
                    parameters.Add("datemois", dmois);

                    // Sales here come from cash sessions that ended before @datemois, with no
                    // closed-session condition. Delivered but uninvoiced sales count toward the
                    // client side.
                    sql = "select ec_poste , sum(case when a.ec_deb_cred='D' then a.ec_montant else -a.ec_montant end) as deb_gene, ";
                    // on suprime les factures cloturées
                    sql += " (select sum(v_ht+v_tva) from vente join caisse on v_caisse=cais_id " +
                             "  and cais_fin<@datemois " +
                            " where v_bl is not null and v_fac is null) as deb_vente, ";

                    sql += " (select sum(case when b.ec_deb_cred='D' then b.ec_montant else -b.ec_montant end) from " +
                                 " ecriture_client as b join client_credit on cc_id=b.ec_client and cc_poste=ec_poste " +
                                 " and b.ec_exo_cpt is null " +
                                 " and (( ec_lt<>'J' and ec_lt<>'X') or ec_lt is null) ";
                    if (caisse)
                        sql += " and b.ec_date_ecr <@datemois";
                    sql += ")  as deb_cli " +

                        " from ecriture_comptable as a where ec_poste in (select cc_poste from client_credit) " +
                       " and ec_exo_cpt is null  ";
                    if (caisse)
                        sql += " and ec_date_ecr <@datemois";
                    sql += " group by ec_poste  order by ec_poste ";
                }

                try
                {
                    // Each row is one centralising account: deb_gene is its general-ledger
                    // balance, and deb_cli and deb_vente are compared against it.
                    dt = await dataService.QueryDataTableAsync(sql, parameters);

                    Boolean res = true;

                    foreach (DataRow row in dt.Rows)
                    {
                        decimal deb_cli = 0;
                        decimal deb_gene = 0;
                        decimal deb_vente = 0;

                        if (row["deb_gene"].ToString().Trim() != "")
                            deb_gene = Convert.ToDecimal(row["deb_gene"]);
                        if (row["deb_cli"].ToString().Trim() != "")
                            deb_cli = Convert.ToDecimal(row["deb_cli"]);
                        if (row["deb_vente"].ToString().Trim() != "")
                            deb_vente = Convert.ToDecimal(row["deb_vente"]);


                        // Client balance plus uninvoiced sales must equal the general balance. For
                        // example, gene 1200, cli 1000 and vente 150 give 1150 against 1200, and
                        // the row reports a difference of 50.
                        decimal d1 = (deb_cli + deb_vente);
                        decimal d2 = (deb_gene);

                        if (d1 != d2)
                        {
                            res = false;
                            ErreurDiag err = new ErreurDiag { Libelle = row["ec_poste"].ToString() + " :   Diff solde géné  (" + d2.ToString() + ") - clients ( " + d1.ToString() + ") =" + (deb_gene - deb_vente - deb_cli).ToString() };
                            erreurs.Add(err);

                        }

                    }

                    // An aggregate with no GROUP BY always returns one row, so Rows[0] exists.
                    // With no exercise the value is null and prints blank, which skips the
                    // year-end check.
                    sql = "select max(ec_fin) as fin from exercice_comptable ";
                    dt = await dataService.QueryDataTableAsync(sql);

                    if (dt.Rows[0]["fin"].ToString().Trim().Length > 0)
                    {
                        // Cut-off is the day after the last exercise end, so lines dated on the
                        // closing day are included by the strict < comparison.
                        DateTime datfexo = Convert.ToDateTime(dt.Rows[0]["fin"]).AddDays(1);
                        if (datfexo < DateTime.Today)
                        {
                            // Dapper's DynamicParameters keys values by name, so in cash mode this
                            // replaces the month-start date set earlier. In non-cash mode it adds
                            // the only parameter.
                            parameters.Add("datemois", datfexo);
                            // Year-end version of the same comparison. Sales are forced to 0, so
                            // only general and client balances at the closing date are compared.
                            sql = "select ec_poste , sum(case when a.ec_deb_cred='D' then a.ec_montant else -a.ec_montant end) as deb_gene, ";
                            // on suprime les factures cloturées
                            sql += " 0 as deb_vente, ";

                            sql += " (select sum(case when b.ec_deb_cred='D' then b.ec_montant else -b.ec_montant end) from " +
                                         " ecriture_client as b join client_credit on cc_id=b.ec_client and cc_poste=ec_poste " +
                                         " and b.ec_exo_cpt is null " +
                                         " and (( ec_lt<>'J' and ec_lt<>'X') or ec_lt is null) " +
                                         " and b.ec_date_ecr <@datemois";
                            sql += ")  as deb_cli " +

                                " from ecriture_comptable as a where ec_poste in (select cc_poste from client_credit) " +
                               " and ec_exo_cpt is null   and ec_date_ecr <@datemois" +
                               " group by ec_poste  order by ec_poste ";

                            dt = await dataService.QueryDataTableAsync(sql, parameters);

                            foreach (DataRow row in dt.Rows)
                            {
                                decimal deb_cli = 0;
                                decimal deb_gene = 0;
                                decimal deb_vente = 0;

                                if (row["deb_gene"].ToString().Trim() != "")
                                    deb_gene = Convert.ToDecimal(row["deb_gene"]);
                                if (row["deb_cli"].ToString().Trim() != "")
                                    deb_cli = Convert.ToDecimal(row["deb_cli"]);
                                if (row["deb_vente"].ToString().Trim() != "")
                                    deb_vente = Convert.ToDecimal(row["deb_vente"]);


                                decimal d1 = (deb_cli + deb_vente);
                                decimal d2 = (deb_gene);

                                if (d1 != d2)
                                {
                                    res = false;
                                    // The label shows the exercise end date, recovered by undoing
                                    // the extra day added to datfexo.
                                    ErreurDiag err = new ErreurDiag { Libelle = "Solde fin exercice "
                                        + datfexo.AddDays(-1).ToShortDateString() + " " + row["ec_poste"].ToString()
                                        + " :   Diff solde géné  (" + d2.ToString() + ") - clients ( " + d1.ToString() + ") =" 
                                        + (deb_gene - deb_vente - deb_cli).ToString() };
                                    erreurs.Add(err);

                                }

                            }

                        }
                    }

                    //Conclusion
                    if (res)
                    {
                        errtitre.Resultat = "OK";
                    }
                    else
                        errtitre.Resultat = "KO";

                }

                catch (Exception ex)
                {
                    // Reports a failure in the comparison queries. The title row was already added
                    // and keeps a null Resultat.
                    await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                }

            }

            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// Compares the fixed-asset register with the general ledger: gross value and depreciation
        /// per imputation account, then ledger asset balances that have no exact match in the
        /// register.
        /// </summary>
        static async Task Diff_compta_immo(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {
            try
            {

                // Active assets only: not ceded and with no immo_exo_cpt. The depreciation account
                // is derived from the imputation. For example, 21540000 / 10 = 2154000, minus
                // 2000000 is 154000, and adding 28000000 gives 28154000. Depreciation is summed
                // credit-positive, the asset account debit-positive.
                string sql = "select immo_imputation,sum(immo_amorti+immo_dern_dot) as amort_immo, " +
                        " sum(immo_valeur_a_amortir) as immo_immo, " +
                         " (select sum(case when ec_deb_cred='D' then ec_montant else -ec_montant end) " +
                         " from ecriture_comptable where  ec_poste=immo_imputation " +
                         " and ec_exo_cpt is null) as immo_compta, " +
                         " (select sum(case when ec_deb_cred='C' then ec_montant else -ec_montant end) " +
                         " from ecriture_comptable where  ec_poste=28000000+(immo_imputation/10-2000000) " +
                         " and ec_exo_cpt is null) as amort_compta " +
                         " from immobilisation where immo_exo_cpt is null and immo_date_cession is null " +
                         " group by immo_imputation order by immo_imputation ";

                ErreurDiag errtitre = new ErreurDiag { Libelle = "Différences Tableau des Immos / Compta" };
                erreurs.Add(errtitre);

                DataTable dt = await dataService.QueryDataTableAsync(sql);
                Boolean res = true;
                foreach (DataRow dr in dt.Rows)
                {
                    decimal immo = 0;
                    decimal dot = 0;
                    decimal ct = 0;
                    decimal ca = 0;

                    // Names are crossed: immo holds the register's depreciation (amort_immo) and
                    // dot holds its gross value (immo_immo). ct and ca are the ledger's gross and
                    // depreciation balances.
                    if (dr["amort_immo"].ToString().Trim() != "")
                        immo = Convert.ToDecimal(dr["amort_immo"]);
                    if (dr["immo_immo"].ToString().Trim() != "")
                        dot = Convert.ToDecimal(dr["immo_immo"]);
                    if (dr["immo_compta"].ToString().Trim() != "")
                        ct = Convert.ToDecimal(dr["immo_compta"]);
                    if (dr["amort_compta"].ToString().Trim() != "")
                        ca = Convert.ToDecimal(dr["amort_compta"]);

                    // Either mismatch flags the account. Two rows are added: the ledger figures
                    // with both differences, then the register figures.
                    if (ca != immo || ct != dot)
                    {
                        res = false;
                        ErreurDiag err = new ErreurDiag { Libelle = dr["immo_imputation"].ToString() + "        : Immo =" + ct.ToString()
                                    + " ; Amort=" + ca.ToString() + "    Diff Immo=" + (ct - dot).ToString() + "  ;  Diff Amort=" + (ca - immo).ToString() };
                        erreurs.Add(err);

                        ErreurDiag err2 = new ErreurDiag
                        {
                            Libelle = "Tableau Immo  : Immo=" + dot.ToString() + " ; Amort=" + immo.ToString()
                        };
                        erreurs.Add(err2);

                    }

                }

                // contrôle pas d'immo compta variation en fonction du tableau des immos
                sql = " select ec_poste,sum(case when ec_deb_cred='D' then ec_montant else -ec_montant end) as ec_montant from ecriture_comptable where ec_exo_cpt is null and ec_poste>=20000000 and ec_poste<22000000  group by ec_poste " +
                    " order by ec_poste asc ";
                // Second pass: every non-zero ledger balance on accounts 20000000 up to but not
                // including 22000000 must appear in the register with exactly the same amount.
                DataTable dt_pas_immo = await dataService.QueryDataTableAsync(sql);


                // Same active-asset filter as the first query, giving one gross total per
                // imputation account for the DataTable.Select lookup below.
                sql = " select immo_imputation, sum(immo_valeur_a_amortir) as immo from immobilisation where immo_exo_cpt is null and immo_date_cession is null group by immo_imputation";
                DataTable dt_immo = await dataService.QueryDataTableAsync(sql);

                foreach (DataRow dr in dt_pas_immo.Rows)
                {
                    if (Convert.ToDecimal(dr["ec_montant"]) != 0)
                    {
                        // DataTable.Select parses numbers with a dot, so a culture comma is
                        // replaced. For example, a balance of 1234,50 on 21540000 becomes
                        // "immo_imputation=21540000 and immo=1234.50".
                        string sql2 = "immo_imputation=" + dr["ec_poste"]?.ToString()
                                + " and immo=" + dr["ec_montant"].ToString().Replace(",", ".");
                        // No matching register row means the account is missing from the register
                        // or its total differs. This also turns the shared title to KO.
                        if (dt_immo.Select(sql2).Length == 0)
                        {
                            res = false;
                            ErreurDiag err = new ErreurDiag
                            {
                                Libelle = "Immobilisation compta :" + dr["ec_poste"].ToString()
                                + " : Montant :" + dr["ec_montant"].ToString() + " pas dans le tableau des Immos ou différent"
                            };
                            erreurs.Add(err);
                        }
                    }
                }


                if (res)
                {
                    errtitre.Resultat = "OK";
                }
                else
                    errtitre.Resultat = "KO";

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }


        }
        /// <summary>
        /// solde 58 nul
        /// </summary>
        /// <param name="erreurs"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        static async Task Solde_58(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {
            try
            {

                // The lower bound is strict, so account 58000000 itself is not included. Each
                // account in the range must net to zero.
                string sql = "select ec_poste,sum(case when ec_deb_cred='D' then ec_montant else -ec_montant end) as sold_deb " +
                " from ecriture_comptable where ec_exo_cpt is null and ec_poste>58000000"
                + " and ec_poste<59000000  group by ec_poste order by ec_poste asc ";

                ErreurDiag errtitre = new ErreurDiag { Libelle = "Solde 58 " };
                erreurs.Add(errtitre);

                DataTable dt = await dataService.QueryDataTableAsync(sql);
                Boolean res = true;
                foreach (DataRow dr in dt.Rows)
                {
                    decimal sold = 0;


                    if (dr["sold_deb"].ToString().Trim() != "")
                        sold = Convert.ToDecimal(dr["sold_deb"]);


                    // For example, an account with a 300 debit and a 250 credit leaves 50 and
                    // produces a "non soldé" row.
                    if (sold != 0)
                    {
                        res = false;
                        ErreurDiag err = new ErreurDiag { Libelle = "Compte " + dr["ec_poste"].ToString() + " non soldé : " + sold.ToString() + "Db" };
                        erreurs.Add(err);

                    }

                }

                if (res)
                {
                    errtitre.Resultat = "OK";
                }
                else
                    errtitre.Resultat = "KO";

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }


        }
        /// <summary>
        /// solde 53
        /// </summary>
        /// <param name="erreurs"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        static async Task Solde_53(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {
            try
            {

                // The payment modes with mr_id below 3 provide the cash accounts whose balance is
                // checked.
                string sql = "select * from mode_reglement where mr_id<3";
                DataTable dt = await dataService.QueryDataTableAsync(sql);
                // recherche des comptes en espèces non en lettre J ou X
                sql = "select sum(case when ec_deb_cred='D' then ec_montant else -ec_montant end) as sold_deb " +
                " from ecriture_comptable where ec_exo_cpt is null  and (ec_lt is null or (ec_lt<>'J' and ec_lt<>'X')) " +
                " and (";
                string s1 = "";
                var parameters = new DynamicParameters();
                int i_poste = 0;
                Hashtable tab_compte = new Hashtable();
                // With payment modes found, builds one "ec_poste=@posteN" condition per row,
                // joined with "or". The closing parenthesis completes the "and (" opened in the
                // query above.
                if (dt.Rows.Count > 0)
                {

                    foreach (DataRow dr in dt.Rows)
                    {
                        if (s1.ToString().Trim() != "")
                        {
                            s1 += " or ";
                        }
                        // For example, two modes give "ec_poste=@poste0 or ec_poste=@poste1", each
                        // bound to that row's mr_poste.
                        s1 += "ec_poste=@poste" + i_poste.ToString();
                        parameters.Add("poste" + i_poste.ToString(), dr["mr_poste"].ToString());
                        i_poste++;
                        // The Hashtable removes duplicate account numbers, so two modes on the
                        // same account are listed once in the title.
                        if (!tab_compte.ContainsKey(dr["mr_poste"].ToString()))
                            tab_compte.Add(dr["mr_poste"].ToString(), dr["mr_poste"].ToString());
                    }
                    sql += s1 + ")";
                }
                else
                {
                    // With no payment modes, the query falls back to the literal account 53 and
                    // uses no parameters.
                    sql = "select sum(case when ec_deb_cred='D' then ec_montant else -ec_montant end) as sold_deb " +
                " from ecriture_comptable where ec_exo_cpt is null  and (ec_lt is null or (ec_lt<>'J' and ec_lt<>'X')) " +
                " and (ec_poste=53) ";
                }
                DataTable dt2 = await dataService.QueryDataTableAsync(sql, parameters);
                decimal sold = 0;


                // A SUM with no GROUP BY returns one row. A null sum, when no lines match, leaves
                // the balance at 0.
                if (dt2.Rows.Count == 1 && dt2.Rows[0]["sold_deb"].ToString().Trim() != "")
                    sold = Convert.ToDecimal(dt2.Rows[0]["sold_deb"]);

                // recherche des reports en caisse
                sql = "select case when sum(mc_montant)is null then 0 else sum(mc_montant) end as mt from mvt_caisse where mc_code='Z' " +
                " and mc_caisse in (select max(cais_id) from caisse where cais_date_cloture is not null) ";
                dt2.Clear();
                decimal report = 0;
                // Carried-forward amount: the sum of 'Z' cash movements in the most recent closed
                // cash session, with 0 when there are none.
                dt2 = await dataService.QueryDataTableAsync(sql);
                if (dt2.Rows.Count == 1)
                {
                    report = Convert.ToDecimal(dt2.Rows[0]["mt"]);
                }
                string s2 = "";
                // Hashtable enumeration order is not defined, so the account order in the title
                // can vary between runs.
                foreach (string s in tab_compte.Keys)
                {
                    if (s2.Trim() != "")
                        s2 += "; ";
                    s2 += s;
                }
                ErreurDiag errtitre = new ErreurDiag { Libelle = "Solde caisse compta (" + s2 + ") / Report de caisse " };
                erreurs.Add(errtitre);

                // Exact equality is required between the ledger cash balance and the last
                // carry-forward. A mismatch adds one row with both figures.
                if (report == sold)
                {
                    errtitre.Resultat = "OK";
                }
                else
                {

                    errtitre.Resultat = "KO";

                    ErreurDiag err = new ErreurDiag { Libelle = "Solde caisse=" + sold.ToString() + " ; Reports dernière caisse cloturée=" + report.ToString() };
                    erreurs.Add(err);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }


        }

        /// <summary>
        ///  Factures d'achats en double avec  date, référence et montant exactement identiques
        /// </summary>
        /// <param name="erreurs"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        static async Task Factures_achats_double(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {
            try
            {
                string sql = "select fa_id,fa_fournisseur,fa_date_facture,fa_ref_fac,fa_enregistrement,fa_doc, "
                        + " (select case when sum(ea_ht) is null then 0 else sum(ea_ht) end from elem_achat where ea_fac=fa_id) as mt_achats, "
                        + " (select case when sum(ea_tva) is null then 0 else sum(ea_tva)end from elem_achat where ea_fac=fa_id) as mt_tva "
                        + " from facture_achat where fa_enregistrement is not null and fa_date_facture>=@dat and fa_doc<>'R' "
                        + " group by fa_id,fa_date_facture,fa_ref_fac,fa_enregistrement,fa_fournisseur,fa_doc "
                        + " order by fa_date_facture,fa_fournisseur,mt_achats ";


                // recherche date début exo en cours ou 1/1/2011
                sql = " select ec_debut from exercice_comptable where ec_cloture is null";

                var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));


                // The open exercise is the one with a null ec_cloture. When several are open, the
                // first returned row sets the start date.
                DataTable dt = await dataService.QueryDataTableAsync(sql);
                if (dt.Rows.Count > 0)
                {
                    // Writes the static field, so the amount control run next uses the same start
                    // date. With no open exercise, the previous value is kept.
                    dat_deb_cont = Convert.ToDateTime(dt.Rows[0]["ec_debut"]);
                }
                // factures d'achats depuis le début de l'exercice
                sql = "select fa_id,fa_fournisseur,fa_date_facture,fa_ref_fac,fa_enregistrement,fa_doc, "
                        + " (select case when sum(ea_ht) is null then 0 else sum(ea_ht) end from elem_achat where ea_fac=fa_id) as mt_achats, "
                        + " (select case when sum(ea_tva) is null then 0 else sum(ea_tva)end from elem_achat where ea_fac=fa_id) as mt_tva "
                        + " from facture_achat where fa_enregistrement is not null and fa_date_facture>=@dat and fa_doc<>'R' "
                        + " group by fa_id,fa_date_facture,fa_ref_fac,fa_enregistrement,fa_fournisseur,fa_doc "
                        + " order by fa_date_facture,fa_fournisseur,mt_achats ";

                // The query keeps invoices on or after the start date that have a registration
                // number and fa_doc other than 'R', with HT and VAT totals of 0 when they have no
                // elements.
                var parameters = new { dat = dat_deb_cont };

                dt = await dataService.QueryDataTableAsync(sql, parameters);

                ErreurDiag errtitre = new ErreurDiag { Libelle = "Factures d'achats en double " };
                erreurs.Add(errtitre);
                Boolean res = true;
                // The starting values act as a "previous row" that no real invoice is expected to
                // match.
                DateTime dt_fac = Convert.ToDateTime("01/01/1900");
                decimal dec_mt_achat = 0;
                decimal dec_mt_tva = 0;
                string num_ecr = "";
                string ref_fac = "";
                string doc_actu = "";
                int i_fou = 0;
                // Only consecutive rows are compared, which relies on the ORDER BY putting the
                // same date, supplier and HT together. Three identical invoices give two rows: the
                // second against the first, and the third against the second.
                foreach (DataRow dr in dt.Rows)
                {
                    // Duplicates are judged on date, HT, VAT and supplier; the invoice reference
                    // is only shown in the message. A null supplier makes Convert.ToInt32 throw,
                    // ending the check through the catch.
                    if (dt_fac == Convert.ToDateTime(dr["fa_date_facture"])
                        && dec_mt_achat == Convert.ToDecimal(dr["mt_achats"]) &&
                         dec_mt_tva == Convert.ToDecimal(dr["mt_tva"])
                         && i_fou == Convert.ToInt32(dr["fa_fournisseur"])
                        )
                    {
                        res = false;
                        ErreurDiag err = new ErreurDiag
                        {
                            Libelle = "Facture du " + dt_fac.ToShortDateString() +
                             "  :  Ht = " + dec_mt_achat.ToString() + " ; Tva=" + dec_mt_tva.ToString() +
                             " N° compta  " + num_ecr + " et " +
                             dr["fa_enregistrement"].ToString() + " ; ref fac = " + ref_fac
                             + " (type=" + doc_actu + ") et " + dr["fa_ref_fac"].ToString() + " (type="
                             + dr["fa_doc"].ToString() + ") "

                        };
                        erreurs.Add(err);

                    }
                    // Stores this row as the previous one for the next comparison. The message
                    // above uses the stored values for the first invoice and dr for the second.
                    doc_actu = dr["fa_doc"].ToString();
                    dt_fac = Convert.ToDateTime(dr["fa_date_facture"]);
                    if (dr["mt_achats"].ToString().Trim() != "")
                        dec_mt_achat = Convert.ToDecimal(dr["mt_achats"]);
                    else
                        dec_mt_achat = 0;
                    if (dr["mt_tva"].ToString().Trim() != "")
                        dec_mt_tva = Convert.ToDecimal(dr["mt_tva"]);
                    else
                        dec_mt_tva = 0;
                    ref_fac = dr["fa_ref_fac"].ToString();
                    num_ecr = dr["fa_enregistrement"].ToString();
                    i_fou = Convert.ToInt32(dr["fa_fournisseur"]);
                }

                if (res)
                {
                    errtitre.Resultat = "OK";
                }
                else
                    errtitre.Resultat = "KO";


            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }

        /// <summary>
        ///  Contrôle des montants att320 entre factures d'achats et compta, mvts fournisseurs
        /// </summary>
        /// <param name="erreurs"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        static async Task Controle_montants_factures_achats_compta(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {
            try
            {
                ErreurDiag errtitre = new ErreurDiag { Libelle = "Montants Factures d'achats et Compta " };
                erreurs.Add(errtitre);

                // Per invoice: mt_achats depends on fa_doc. For 'A', each element adds
                // HT+VAT+ecotax when HT is negative and subtracts it otherwise. For 'R', it takes
                // delivery-note totals, and otherwise element totals. mt_bons is always the
                // delivery-note total. mt_compta is the debit-positive sum of AC-journal lines
                // whose ec_ref equals the registration number, on accounts above 40200000 with no
                // letter code.
                string sql = "select fa_id,fa_fournisseur,fa_date_facture,fa_total_ht,fa_ref_fac,fa_enregistrement, " +
                    " case when fa_doc='A' " +
                    " then (select sum(case when ea_ht<0 then ea_ht+ea_tva+" +
                    "(case when ea_ecotaxe is null then 0 else ea_ecotaxe end) else -ea_ht-ea_tva-" +
                    "(case when ea_ecotaxe is null then 0 else ea_ecotaxe end) end)" +
                    " from elem_achat where ea_fac=fa_id)  " +
                    " when fa_doc='R' then" +
                    " (select sum(eb_ht+eb_tva+(case when eb_ecotaxe is null then 0 else eb_ecotaxe end)) from elem_bon join bon_livraison on eb_bon=bl_id and bl_fac=fa_id) " +
                    " else" +
                    " (select sum(ea_ht+ea_tva+(case when ea_ecotaxe is null then 0 else ea_ecotaxe end)) from elem_achat where ea_fac=fa_id)" +
                    " end as mt_achats," +
                    " (select sum(eb_ht+eb_tva+(case when eb_ecotaxe is null then 0 else eb_ecotaxe end)) from" +
                    " elem_bon join bon_livraison" +
                    " on eb_bon=bl_id and bl_fac=fa_id) as mt_bons," +
                    " (select sum(case when ec_deb_cred='D' then ec_montant else -ec_montant end) " +
                    " from ecriture_comptable where  " +
                    " ec_ref=convert(char,fa_enregistrement) and ec_journal='AC' and ec_date_ecr>=@date " +
                    " and ec_poste>40200000 and (ec_lt is null or ec_lt='')) as mt_compta " +
                    " from facture_achat where fa_enregistrement is not null and fa_date_facture>=@date AND fa_doc<>'I' " +
                    " group by fa_id,fa_date_facture,fa_total_ht,fa_ref_fac,fa_enregistrement,fa_fournisseur,fa_doc " +
                    " order by fa_enregistrement,fa_date_facture,fa_total_ht,fa_ref_fac ";
                // Uses the start date left in dat_deb_cont by Factures_achats_double, or the
                // field's initial value when no open exercise was found.
                var parameters = new { date = dat_deb_cont };

                DataTable dt = await dataService.QueryDataTableAsync(sql, parameters);

                // Controle des montants
                Boolean res = true;
                foreach (DataRow dr in dt.Rows)
                {
                    decimal mt_fa = 0;
                    decimal mt_compta = 0;
                    decimal mt_bons = 0;

                    if (dr["mt_achats"].ToString().Trim() != "")
                        mt_fa = Convert.ToDecimal(dr["mt_achats"]);
                    if (dr["mt_compta"].ToString().Trim() != "")
                        mt_compta = Convert.ToDecimal(dr["mt_compta"]);
                    if (dr["mt_bons"].ToString().Trim() != "")
                        mt_bons = Convert.ToDecimal(dr["mt_bons"]);

                    // An invoice is reported only when it differs from the ledger by more than
                    // 0.01 on both its own total and its delivery-note total. For example, fa 120,
                    // bons 0, compta 100 is reported with a difference of 20, while fa 120.005
                    // with compta 120 passes.
                    if (Math.Abs(mt_fa - mt_compta) > 0.01M && Math.Abs(mt_bons - mt_compta) > 0.01M)
                    {
                        res = false;
                        // The difference shown is always invoice total minus ledger total, even
                        // when mt_bons was the closer figure.
                        ErreurDiag err = new ErreurDiag
                            {
                                Libelle = "Facture n° " + dr["fa_enregistrement"].ToString() + " (" +
                                dr["fa_ref_fac"].ToString() + ") du " + Convert.ToDateTime(dr["fa_date_facture"]).ToShortDateString() +
                                " ACHATS : " + mt_fa.ToString() + " ; COMPTA : " + mt_compta.ToString() + " ; Diff : "
                                + (mt_fa - mt_compta).ToString()

                            };
                        erreurs.Add(err);

                    }

                }

                // The title stays OK when the query returns no invoices.
                if (res)
                {
                    errtitre.Resultat = "OK";
                }
                else
                    errtitre.Resultat = "KO";


            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }

        static async Task Diff_53(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {

        }

        static async Task Diff_reports(List<ErreurDiag> erreurs, IDataService dataService, IDialogService dialogService)
        {

        }



    }

}
