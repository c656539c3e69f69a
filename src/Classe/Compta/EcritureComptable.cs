/*
 * Maps rows of ecriture_comptable (and, in two queries, ecriture_client) to EcritureComptable
 * objects through Dapper, and adds static helpers that read, number and total entries. The
 * database methods build SQL text and run it through IDataService with an anonymous parameter
 * object. On an exception they show the error with ClassErreur.AfficheErreur and return a null,
 * zero or -1 result where they return a value. NumeroterEcrituresValides fetches validated
 * unnumbered entries, seeds one counter per exercise from Calculer_num_ecr_valid (which uses
 * ChercherAnneeComptableAsync), then writes numbers in one transaction. The reference number
 * helpers read the shared Class_agence.ag_id and Societe.Societe_en_cours, and
 * Calculer_num_fac_achat can set a flag on the latter.
 */
using BraleZo.Siteweb.Classe.Divers;
using MudBlazor;
using Dapper;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections;
using System.Data;
using ClosedXML;
using ClosedXML.Excel;
using System.Data.Common;
using Microsoft.Extensions.Hosting;
using BraleZo.Siteweb.Services;
using Microsoft.Data.SqlClient;
using System.Threading;

namespace BraleZo.Siteweb.Classe.Compta
{
    /// <summary>
    /// One instance per entry row. Dapper fills the properties by column name, so Pc_intitule and
    /// Jc_intitule are only set when a query joins or aliases matching columns. The amount is held
    /// once in Ec_montant, with its side in Ec_deb_cred, and the debit and credit properties below
    /// are views over that pair.
    /// </summary>
    public class EcritureComptable
    {

        /// <summary>
        /// Row key. The numbering update targets rows by it, and every ordering in this class uses
        /// it as a tie breaker.
        /// </summary>
        public long Ec_id { get; set; }

        public DateTime Ec_date_ecr { get; set; }

        public string? Ec_journal { get; set; }

        public string? Ec_libelle { get; set; }

        public string? Ec_ref { get; set; }

        /// <summary>
        /// Amount without its side. The side is kept in Ec_deb_cred, and the debit and credit
        /// setters write both together.
        /// </summary>
        public decimal Ec_montant { get; set; }

        /// <summary>
        /// Holds "D" or "C" after the debit or credit setter runs, and "" once both are cleared.
        /// Any other value makes both derived getters return null.
        /// </summary>
        public string? Ec_deb_cred { get; set; }

        public string? Ec_lettrage { get; set; }

        public DateTime? Ec_date_let { get; set; }

        public short? Ec_util { get; set; }

        public DateTime? Ec_date_util { get; set; }

        /// <summary>
        /// Rows where this is null are read when no exercise is passed to the queries. The
        /// numbering code counts null rows against open exercises, and rows with a value against
        /// the closed exercise with that id.
        /// </summary>
        public short? Ec_exo_cpt { get; set; }

        /// <summary>
        /// Status letter tested by the queries. The journal and numbering queries leave out 'J' and
        /// 'X', while the account and client queries leave out 'A'. A null value passes both tests.
        /// </summary>
        public string? Ec_lt { get; set; }

        /// <summary>
        /// The journal queries treat null as not yet validated. Numbering only picks entries where
        /// it is set, and uses it as one part of its grouping key.
        /// </summary>
        public DateTime? Ec_date_valid { get; set; }

        /// <summary>
        /// Filled by NumeroterEcrituresValides. Numbers of one exercise fall in a block of one
        /// million starting at the year offset times 1,000,000, as seeded by
        /// Calculer_num_ecr_valid.
        /// </summary>
        public int? Ec_num_ecr { get; set; }

        public DateTime? Ec_date_piece { get; set; }

        public string? Ec_code_ana { get; set; }

        /// <summary>
        /// Counts as 0 in the numbering key when null. Calculer_num_ecriture_Ec_ag returns one more
        /// than the largest value found between 0 and 1,000,000.
        /// </summary>
        public int? Ec_ag { get; set; }

        public string? Ec_origine { get; set; }

        public int? Ec_poste { get; set; }
        public const int Longueur_min_libelle = 4;
        public string? Temp_Ec_poste { get; set; }

        private string? temp_ec_poste;

        public string? Pc_intitule { get; set; }

        public string? Jc_intitule { get; set; }

        /// <summary>
        /// Debit view of the amount: it reads Ec_montant only when the side is "D", otherwise null.
        /// Setting a value stores it in Ec_montant and makes the side "D". Setting null clears
        /// amount and side only if the credit backing value is also null, so clearing the empty
        /// debit cell of a credit entry keeps the credit. Example: with side "C", amount 50 and the
        /// credit getter already read, setting this to null leaves 50 "C" unchanged.
        /// </summary>
        public decimal? Ec_montant_debit
        {
            get
            {
                decimal? ret;
                if (this.Ec_deb_cred == "D")
                {
                    ret = this.Ec_montant;
                }
                else
                {
                    ret = null;
                }
                // The result is cached because the credit setter's null test reads this backing
                // value, not Ec_deb_cred. That test is therefore only current once this getter or
                // setter has run.
                this.ec_montant_debit = ret;
                return this.ec_montant_debit;
            }
            set
            {
                this.ec_montant_debit = value;
                if (value != null)
                {
                    this.Ec_montant = (decimal)value;
                    this.Ec_deb_cred = "D";
                }
                else if (this.ec_montant_credit == null)
                {
                    // Reached only when both sides are empty. The amount goes to zero and the side
                    // to an empty string, which neither getter matches.
                    this.Ec_montant = 0m;
                    this.Ec_deb_cred = "";
                }
            }
        }
        /// <summary>
        /// Last debit value read or written. Only the credit setter consults it.
        /// </summary>
        private decimal? ec_montant_debit { get; set; }

        /// <summary>
        /// Mirror of Ec_montant_debit for the "C" side, with the same caching. Null likewise resets
        /// amount and side only when the debit backing value is also null.
        /// </summary>
        public decimal? Ec_montant_credit
        {
            get
            {
                decimal? ret;
                if (this.Ec_deb_cred == "C")
                {
                    ret = this.Ec_montant;
                }
                else
                {
                    ret = null;
                }
                this.ec_montant_credit = ret;
                return this.ec_montant_credit;
            }
            set
            {
                this.ec_montant_credit = value;
                if (value != null)
                {
                    this.Ec_montant = (decimal)value;
                    this.Ec_deb_cred = "C";
                }
                else if (this.ec_montant_debit == null)
                {
                    // The reset happens only if no debit value is held, so nulling the credit of a
                    // debit entry leaves that entry as it is.
                    this.Ec_montant = 0m;
                    this.Ec_deb_cred = "";
                }
            }
        }
        /// <summary>
        /// Last credit value read or written. The debit setter's null test reads it.
        /// </summary>
        private decimal? ec_montant_credit { get; set; }

        /// <summary>
        /// Receives ec_client when a query returns that column, as the select * on ecriture_client
        /// does.
        /// </summary>
        public int? Ec_Client { get; set; }


        public string? Ec_contrepartie { get; set; }

        public string? Ec_auxilliaire { get; set; }

        public string? Ec_tag { get; set; }
        public string? Ec_pbm { get; set; }

        /// <summary>
        /// Progress callback taking the total count, then the count done so far. It is held per
        /// asynchronous flow, so each caller of NumeroterEcrituresValides only receives the
        /// progress of the numbering it runs itself.
        /// </summary>
        public static readonly AsyncLocal<Action<int, int>?> OnProgressUpdate = new();


        public int Ec_doublons { get; set; }

        public int Num_ligne { get; set; }

        public decimal Solde_db { get; set; }

        /// <summary>
        /// Returns a new entry copying identity, account, date, journal, wording, reference, amount
        /// and side, lettering, status, user and exercise fields, plus Pc_intitule. Validation
        /// date, entry number, Ec_ag and the other properties keep their defaults. The debit and
        /// credit backing values start null in the copy and are rebuilt from amount and side on
        /// first read.
        /// </summary>
        public EcritureComptable Clone()
        {
            return new EcritureComptable
            {
                Ec_id = this.Ec_id,
                Ec_poste = this.Ec_poste,
                Ec_date_ecr = this.Ec_date_ecr,
                Ec_journal = this.Ec_journal,
                Ec_libelle = this.Ec_libelle,
                Ec_ref = this.Ec_ref,
                Ec_deb_cred = this.Ec_deb_cred,
                Ec_montant = this.Ec_montant,
                Ec_lettrage = this.Ec_lettrage,
                Ec_lt = this.Ec_lt,
                Ec_date_let = this.Ec_date_let,
                Ec_util = this.Ec_util,
                Ec_date_util = this.Ec_date_util,
                Ec_exo_cpt = this.Ec_exo_cpt,
                Pc_intitule = this.Pc_intitule

            };
        }
        /// <summary>
        /// Builds a new list of the same length and order, holding one new object per element with
        /// the same fields copied as Clone. The source and its elements must not be null. The
        /// result shares no entry object with the source.
        /// </summary>
        public static List<EcritureComptable> CopieProfonde(List<EcritureComptable> liste_source)
        {
            // Capacity is preset to the source count so the adds never resize the list.
            List<EcritureComptable> liste_destination = new List<EcritureComptable>(liste_source.Count);
            for (int i = 0; i < liste_source.Count; i++)
            {
                EcritureComptable ec = liste_source[i];
                liste_destination.Add(new EcritureComptable
                {
                    Ec_id = ec.Ec_id,
                    Ec_poste = ec.Ec_poste,
                    Ec_date_ecr = ec.Ec_date_ecr,
                    Ec_journal = ec.Ec_journal,
                    Ec_libelle = ec.Ec_libelle,
                    Ec_ref = ec.Ec_ref,
                    Ec_deb_cred = ec.Ec_deb_cred,
                    Ec_montant = ec.Ec_montant,
                    Ec_lettrage = ec.Ec_lettrage,
                    Ec_lt = ec.Ec_lt,
                    Ec_date_let = ec.Ec_date_let,
                    Ec_util = ec.Ec_util,
                    Ec_date_util = ec.Ec_date_util,
                    Ec_exo_cpt = ec.Ec_exo_cpt,
                    Pc_intitule = ec.Pc_intitule
                });
            }
            return liste_destination;
        }





        /// <summary>
        /// Returns entries of one journal with no exercise, no validation date and a status other
        /// than 'J' or 'X', dated up to the end of the given day. The result is ordered by date,
        /// journal, id and ec_ag.
        /// </summary>
        public static async Task<List<EcritureComptable>?> RecupererEcrituresNonValidesParJournalEtDate(string code_journal, DateTime date, IDataService dataService, IDialogService dialogService,CancellationToken m_cancellationToken)
        {

            try
            {
                // The inner join on plan_comptable fills Pc_intitule and drops any entry whose
                // ec_poste has no plan row.
                string st = "select * from ecriture_comptable join plan_comptable on pc_poste=ec_poste where " +
                    " (ec_exo_cpt is null "
                    + ") and " +
                    " ec_date_valid is null " + " " +
                    " and (ec_lt is null or (ec_lt<>'J' and ec_lt<>'X')) " +
                    " and ec_journal=@journal and ec_date_ecr<@date  order by " +
                    " ec_date_ecr asc,ec_journal,ec_id,ec_ag asc";
                // The bound is one day past the argument and the test is strict. So when date has
                // no time part, rows of that day and of every earlier day qualify.
                IEnumerable<EcritureComptable>? ens = await dataService.QueryAsync<EcritureComptable>(st, m_cancellationToken,
                     new
                     {
                         journal = code_journal,
                         date = date.AddDays(1)
                     });
                if (ens != null)
                {

                    return ens.ToList();

                }
                return null;
            }
            catch (Exception ex)
            {
                // Failures end in a dialog and a null result, so callers get null both for an
                // error and for a null query result.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        /// <summary>
        /// Returns the entries waiting for a number: validated, ec_num_ecr still null, exercise
        /// null or 2012 and later, and status not 'J' or 'X'. No join is made, so Pc_intitule stays
        /// null.
        /// </summary>
        public static async Task<List<EcritureComptable>?> RecupererEcrituresNonValidesPourNumerotation(IDataService dataService,IDialogService dialogService, CancellationToken m_cancellationToken)
        {

            try
            {
                // The order sets which entry gets which number. NumeroterEcrituresValides walks
                // the rows in this order and opens a new number whenever validation date, entry
                // date, journal or ec_ag differs from the previous row.
                string st = "select * from ecriture_comptable where " +
                    " (ec_exo_cpt is null or ec_exo_cpt>=2012) and " +
                    " ec_date_valid is not null " + " " +
                    " and ec_num_ecr is null and (ec_lt is null or (ec_lt<>'J' and ec_lt<>'X')) " +
                    " order by ec_date_valid asc, ec_date_ecr asc,ec_journal,ec_id,ec_ag asc";
                IEnumerable<EcritureComptable>? ens = await dataService.QueryAsync<EcritureComptable>(st, m_cancellationToken,null);
                if (ens != null)
                {

                    return ens.ToList();

                }
                return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        /// <summary>
        /// Like the non-validated journal query, but it matches one exact ec_date_ecr value instead
        /// of a day bound. The stored date and the argument must therefore be equal, time part
        /// included, and no cancellation token is passed.
        /// </summary>
        public static async Task<List<EcritureComptable>?> RecupererEcrituresParJournalEtDate(string code_journal, DateTime date, IDataService dataService,IDialogService dialogService)
        {

            try
            {
                string st = "select * from ecriture_comptable join plan_comptable on pc_poste=ec_poste where " +
                    " (ec_exo_cpt is null "
                    + ") and " +
                    " ec_date_valid is null " + " " +
                    " and (ec_lt is null or (ec_lt<>'J' and ec_lt<>'X')) " +
                    " and ec_journal=@journal and ec_date_ecr=@date  order by " +
                    " ec_date_ecr asc,ec_journal,ec_id,ec_ag asc";
                IEnumerable<EcritureComptable>? ens = await dataService.QueryAsync<EcritureComptable>(st,
                     new
                     {
                         journal = code_journal,
                         date = date
                     });
                if (ens != null)
                {

                    return ens.ToList();

                }
                return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        /// <summary>
        /// Returns every entry of a journal within the inclusive date range, validated or not,
        /// because this text has no ec_date_valid test. With exo null it reads rows without
        /// exercise, otherwise rows of that exercise.
        /// </summary>
        public static async Task<List<EcritureComptable>?> RecupererEcrituresParJournalExoDates(int? exo, string code_journal, DateTime datedebut, DateTime datefin, IDataService dataService, IDialogService dialogService)
        {

            try
            {
                // Rows with the same date and reference come out next to each other, ordered
                // within that by ec_ag, account and id.
                string st = "select * from ecriture_comptable join plan_comptable on pc_poste=ec_poste where " +
                    " (ec_exo_cpt is null "
                    + ") " +
                    " and (ec_lt is null or (ec_lt<>'J' and ec_lt<>'X')) " +
                    " and ec_journal=@journal and ec_date_ecr>=@deb " +
                    " and ec_date_ecr<@fin order by " +
                    " ec_date_ecr ,ec_ref, ec_ag, ec_poste, ec_id asc";
                if (exo != null)
                {
                    // A given exercise replaces the whole text rather than appending to it, so the
                    // null-exercise test and the exercise test never appear together.
                    st = "select * from ecriture_comptable join plan_comptable on pc_poste=ec_poste where  (" +
                    " ec_exo_cpt=@exo" + ") " +
                    " and (ec_lt is null or (ec_lt<>'J' and ec_lt<>'X')) " +
                    " and ec_journal=@journal and ec_date_ecr>=@deb " +
                    " and ec_date_ecr<@fin order by " +
                    " ec_date_ecr ,ec_ref, ec_ag, ec_poste, ec_id asc";
                }
                // @exo is bound in both cases, though the null-exercise text does not reference
                // it. The end bound is datefin plus one day with <, which includes all of
                // datefin's day.
                IEnumerable<EcritureComptable>? ens = await dataService.QueryAsync<EcritureComptable>(st,
                     new
                     {
                         exo = exo,
                         journal = code_journal,
                         deb = datedebut,
                         fin = datefin.AddDays(1)
                     });
                if (ens != null)
                {

                    return ens.ToList();

                }
                return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        /// <summary>
        /// Returns the entries of one account for the period, excluding status 'A' rather than 'J'
        /// or 'X'. The join fills Pc_intitule from plan_comptable.
        /// </summary>
        public static async Task<List<EcritureComptable>?> RecupererEcrituresParCompteExoDates(int? exo, int compte, DateTime debutExercice, DateTime datedebut, DateTime datefin, IDataService dataService, IDialogService dialogService)
        {

            try
            {
                string st = "select * from ecriture_comptable join plan_comptable on pc_poste=ec_poste where " +
                   " (ec_exo_cpt is null "
                   + ") " +
                   " and (ec_lt is null or (ec_lt<>'A'))" +
                   " and ec_poste=@poste ";
                // The lower bound is only added when datedebut is after debutExercice. A period
                // starting on or before the exercise start therefore reads every row before the
                // end bound that passes the exercise test, including rows dated earlier. Example:
                // datedebut equal to debutExercice leaves only ec_date_ecr < datefin + 1 day.
                if (datedebut > debutExercice) st += " and ec_date_ecr>=@deb ";
                st += " and ec_date_ecr<@fin order by " +
                    " ec_date_ecr ,ec_ref, ec_ag,  ec_id asc";

                // The exercise variant rebuilds the full text and applies the same lower-bound
                // rule.
                if (exo != null)
                {
                    st = "select * from ecriture_comptable join plan_comptable on pc_poste=ec_poste where  (" +
                    " ec_exo_cpt=@exo" + ") " +
                    " and (ec_lt is null or (ec_lt<>'A' ))" +
                    " and ec_poste=@poste ";
                    if (datedebut > debutExercice) st += " and ec_date_ecr>=@deb ";
                    st += " and ec_date_ecr<@fin order by " +
                     " ec_date_ecr ,ec_ref, ec_ag, ec_id asc";
                }
                IEnumerable<EcritureComptable>? ens = await dataService.QueryAsync<EcritureComptable>(st,
                     new
                     {
                         exo = exo,
                         poste = compte,
                         deb = datedebut,
                         fin = datefin.AddDays(1)
                     });
                if (ens != null)
                {

                    return ens.ToList();

                }
                return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        /// <summary>
        /// Same as the account version, read from the client entry table and keyed on the client
        /// id, which comes back as Ec_poste.
        /// </summary>
        public static async Task<List<EcritureComptable>?> RecupererEcrituresParClientExoDates(int? exo, int compte, DateTime debutExercice, DateTime datedebut, DateTime datefin, IDataService dataService, IDialogService dialogService)
        {

            try
            {
                // No table is joined, so Pc_intitule stays null. The status and date rules match
                // the account version.
                string st = "select *, ec_client as Ec_poste from ecriture_client " +
                   " where " +
                   " (ec_exo_cpt is null "
                   + ") " +
                   " and (ec_lt is null or (ec_lt<>'A'))" +
                   " and ec_client=@client ";
                if (datedebut > debutExercice) st += " and ec_date_ecr>=@deb ";
                st += " and ec_date_ecr<@fin order by " +
                    " ec_date_ecr ,ec_ref, ec_ag,  ec_id asc";

                if (exo != null)
                {
                    st = "select *, ec_client as Ec_poste from ecriture_client " +
                    " where " +
                    " ( ec_exo_cpt=@exo" + ") " +
                    " and (ec_lt is null or (ec_lt<>'A'))" +
                    " and ec_client=@client ";
                    if (datedebut > debutExercice) st += " and ec_date_ecr>=@deb ";
                    st += " and ec_date_ecr<@fin order by " +
                     " ec_date_ecr ,ec_ref, ec_ag, ec_id asc";
                }
                // @client carries the compte argument, and the end bound includes the whole of
                // datefin's day.
                IEnumerable<EcritureComptable>? ens = await dataService.QueryAsync<EcritureComptable>(st,
                     new
                     {
                         exo = exo,
                         client = compte,
                         deb = datedebut,
                         fin = datefin.AddDays(1)
                     });
                if (ens != null)
                {

                    return ens.ToList();

                }
                return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        /// <summary>
        /// Returns the entries of the account or client next to comptecourant: the smallest id
        /// above it when sens is "S", else the largest below it. The subquery choosing the
        /// neighbour applies the exercise and status tests, plus the lettering test in two modes,
        /// but no date bounds. A neighbour with no rows in the period gives an empty list. With no
        /// neighbour the subquery yields null, IN matches nothing, and the list is empty too.
        /// </summary>
        public static async Task<List<EcritureComptable>?> RecupererEcrituresParCompteSuivantPrecedantExoDates(int? exo, string sens, string type_compte, bool ecriture_client, string mode, int comptecourant, DateTime debutExercice, DateTime datedebut, DateTime datefin, IDataService dataService, IDialogService dialogService)
        {

            try
            {
                string st = "";
                // Client entries are read only when type_compte is "C" and ecriture_client is
                // true. `&` on two bools gives the same result as `&&` here.
                if (type_compte == "C" & ecriture_client)
                {
                    // Explicit columns are listed so that ec_client comes back as Ec_poste and
                    // pers_nom and pers_prenom, joined by a space, come back as PC_intitule.
                    // Dapper's case-insensitive fallback maps that alias to Pc_intitule.
                    st = "select pers_nom+' '+pers_prenom as PC_intitule  ,ec_client as Ec_poste,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle,ec_ref,ec_montant ,ec_deb_cred,ec_lettrage,ec_date_let,ec_util,ec_date_util,ec_exo_cpt,ec_lt,ec_ag,ec_date_valid ,ec_origine,ec_id,ec_export  from ecriture_client join client_credit on cc_id=ec_client join personne on pers_id=cc_pers where ";
                    if (exo == null)
                    {
                        st += " (ec_exo_cpt is null " + ") ";
                    }
                    else
                    {
                        st += "( ec_exo_cpt=@exo" + ") ";
                    }

                    // IN over a single min or max value restricts the outer rows to one client.
                    st += " and (ec_lt is null or (ec_lt<>'A')) and ec_client in (select ";
                    // Any sens other than "S" selects the previous client.
                    if (sens == "S")
                        st += " min(ec_client) from ecriture_client where ec_client>@poste " + " and ";
                    else
                        st += " max(ec_client) from ecriture_client where ec_client<@poste" + " and ";
                    if (exo == null)
                    {
                        st += " (ec_exo_cpt is null " + ") ";
                    }
                    else
                    {
                        st += "( ec_exo_cpt=@exo" + ") ";
                    }
                    st += " and (ec_lt is null or (ec_lt<>'A')) ";
                    // In these two modes the neighbour must have at least one entry whose
                    // ec_lettrage is null, empty, or one or two spaces.
                    if (mode == "Non lettrés" || mode == "Lettrage Pointage")

                        st += " and (ec_lettrage is null or ec_lettrage='' or  ec_lettrage=' ' or ec_lettrage='  ') ";
                    // Closes the subquery. The tests after this apply to the rows returned.
                    st += " ) ";
                    if (datedebut > debutExercice) st += " and ec_date_ecr>=@deb ";

                    // The lettering test is repeated on the outer query so that only the
                    // neighbour's unlettered entries are returned, not all of them.
                    if (mode == "Non lettrés" || mode == "Lettrage Pointage")
                        st += " and (ec_lettrage is null or ec_lettrage='' or  ec_lettrage=' ' or ec_lettrage='  ') ";

                    st += " and ec_date_ecr<@fin order by " +
                    " ec_date_ecr ,ec_ref, ec_ag,  ec_id asc";
                }
                else
                {
                    // Plan account branch, where the join fills Pc_intitule from plan_comptable.
                    st = "select * from ecriture_comptable join plan_comptable on pc_poste=ec_poste where ";
                    if (exo == null)
                    {
                        st += " (ec_exo_cpt is null " + ") ";
                    }
                    else
                    {
                        st += "( ec_exo_cpt=@exo" + ") ";
                    }


                    st += " and (ec_lt is null or (ec_lt<>'A')) and ec_poste in (select ";
                    if (sens == "S")
                    {
                        st += " min(ec_poste) from ecriture_comptable where ec_poste>@poste " + " and ";

                        // type_compte "F" and "C" each confine the neighbour search to a fixed
                        // ec_poste range, and other values search all accounts. The range only
                        // limits which account is chosen; the outer query then takes that
                        // account's rows without it.
                        if (type_compte == "F")
                            st += " ec_poste>=40100000 and ec_poste<40200000 and ";
                        else if (type_compte == "C")
                            st += " ec_poste>=41000000 and ec_poste<42000000 and ";
                    }
                    else
                    {
                        st += " max(ec_poste) from ecriture_comptable where ec_poste<@poste" + " and ";
                        if (type_compte == "F")
                            st += " ec_poste>=40100000 and ec_poste<40200000 and ";

                        else if (type_compte == "C")
                            st += " ec_poste>=41000000 and ec_poste<42000000 and ";
                    }
                    if (exo == null)
                    {
                        st += " (ec_exo_cpt is null " + ") ";
                    }
                    else
                    {
                        st += "( ec_exo_cpt=@exo" + ") ";
                    }
                    st += " and (ec_lt is null or (ec_lt<>'A')) ";
                    if (mode == "Non lettrés" || mode == "Lettrage Pointage")

                        st += " and (ec_lettrage is null or ec_lettrage='' or  ec_lettrage=' ' or ec_lettrage='  ') ";
                    st += " ) ";
                    if (datedebut > debutExercice) st += " and ec_date_ecr>=@deb ";
                    st += " and ec_date_ecr<@fin ";
                    if (mode == "Non lettrés" || mode == "Lettrage Pointage")
                        st += " and (ec_lettrage is null or ec_lettrage='' or  ec_lettrage=' ' or ec_lettrage='  ') ";

                    st += " order by " +
                        " ec_date_ecr ,ec_ref, ec_ag,  ec_id asc";
                }
                // @poste receives comptecourant in both branches, where it is compared to
                // ec_client or to ec_poste.
                IEnumerable<EcritureComptable>? ens = await dataService.QueryAsync<EcritureComptable>(st,
                     new
                     {
                         exo = exo,
                         poste = comptecourant,
                         deb = datedebut,
                         fin = datefin.AddDays(1)
                     });
                if (ens != null)
                {

                    return ens.ToList();

                }
                return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }


        /// <summary>
        /// Gives entry numbers to validated entries: either the passed list, or, when liste is
        /// null, every entry RecupererEcrituresNonValidesPourNumerotation returns. Consecutive
        /// entries sharing entry date, journal, validation date and ec_ag (null as 0) get the same
        /// number. Each change takes the next number of the exercise whose start and end enclose
        /// the entry date. A passed list must already be in the wanted order, and every entry needs
        /// Ec_date_valid, since the cast to DateTime throws on null and leads to rollback.
        /// </summary>
        public static async Task NumeroterEcrituresValides(List<EcritureComptable>? liste, IDataService dataService, IDialogService dialogService,CancellationToken m_cancellationToken)
        {

            string msg = "";
            try
            {
                List<EcritureComptable>? liste_ecr;
                if (liste==null)
                    liste_ecr = await RecupererEcrituresNonValidesPourNumerotation(dataService, dialogService, m_cancellationToken);
                else
                    liste_ecr=liste;
                // A null fetch result ends the method with nothing done.
                if (liste_ecr != null)
                {
                    int nb_ecr_a_numeroter = liste_ecr.Count();
                    int nb_ecr_num = 0;
                    // The callback first gets (total, 0), then (total, done) after each update. It
                    // is read from the AsyncLocal, so only a callback set in the calling flow
                    // runs.
                    OnProgressUpdate.Value?.Invoke(nb_ecr_a_numeroter, nb_ecr_num);
                    // date, jo, date_valid and num_ag hold the previous entry's key. Their start
                    // values are what the first entry is compared with.
                    DateTime date = Convert.ToDateTime("01/01/1980");
                    string jo = "";
                    DateTime date_valid = Convert.ToDateTime("01/01/1980");
                    int num_ag = 0;
                    int num_ecr = 0;
                    // Exercises 2012 and later, in id order, with an extra num column to hold each
                    // exercise's running counter.
                    string st = "select ec_id,ec_debut,ec_fin ,ec_cloture,0  as num from exercice_comptable where ec_id>=2012 order by ec_id asc";
                    DataTable dt_exo = await dataService.QueryDataTableAsync(st,m_cancellationToken, null);
                    // With no such exercise the method ends without numbering and without a
                    // message.
                    if (dt_exo.Rows.Count > 0)
                    {
                        // Latest date among validated entries, used to decide whether exercise
                        // rows must be extended.
                        st = "select max(ec_date_ecr) as date_max from ecriture_comptable where ec_date_valid is not null";
                        {
                            DataTable dt;
                            DateTime fin_comptable;
                            dt = await dataService.QueryDataTableAsync(st, m_cancellationToken,null);
                            fin_comptable = Convert.ToDateTime(dt.Rows[0]["date_max"]);
                            // If validated entries go past the last stored exercise end, yearly
                            // rows are appended in memory only. Each starts the day after the
                            // previous end, lasts one year less a day, and continues the id
                            // sequence. Example: last id N ends on day E and the latest entry is
                            // 400 days after E, so rows N+1 and N+2 are added, and the loop stops
                            // once the next start passes that entry.
                            if (fin_comptable > Convert.ToDateTime(dt_exo.Rows[dt_exo.Rows.Count - 1]["ec_fin"]))
                            {
                                DateTime datedeb = Convert.ToDateTime(dt_exo.Rows[dt_exo.Rows.Count - 1]["ec_fin"]).AddDays(1);
                                int num = Convert.ToInt32(dt_exo.Rows[dt_exo.Rows.Count - 1]["ec_id"]) + 1;
                                for (; datedeb <= fin_comptable; datedeb = datedeb.AddYears(1))
                                {
                                    dt_exo.Rows.Add();
                                    dt_exo.Rows[dt_exo.Rows.Count - 1]["ec_id"] = num;
                                    dt_exo.Rows[dt_exo.Rows.Count - 1]["ec_debut"] = datedeb;
                                    dt_exo.Rows[dt_exo.Rows.Count - 1]["ec_fin"] = datedeb.AddYears(1).AddDays(-1);
                                    dt_exo.Rows[dt_exo.Rows.Count - 1]["num"] = 0;
                                    num++;
                                }
                            }

                        }
                        // Seeds each row's counter with the highest number already used in its
                        // block, so the first new group of that exercise gets that value plus one.
                        foreach (DataRow dr in dt_exo.Rows)
                        {
                            int num;
                            // A closed exercise ("O") is looked up by its own id. Any other row,
                            // including appended ones whose empty ec_cloture reads as "", counts
                            // rows without exercise, using the block ChercherAnneeComptableAsync
                            // gives for the exercise end date.
                            if (dr["ec_cloture"].ToString() == "O")
                            {
                                int? tmp = await Calculer_num_ecr_valid(Convert.ToDateTime(dr["ec_fin"]),Convert.ToInt32(dr["ec_id"]),dataService,dialogService);
                                num =(int)( tmp==null?0:tmp );
                            }
                            else
                            {
                                int? tmp = await Calculer_num_ecr_valid(Convert.ToDateTime(dr["ec_fin"]), 0, dataService, dialogService);
                                num = (int)(tmp == null ? 0 : tmp);
                            }
                            // A counter of zero or less stops everything with a message before any
                            // update is made. Calculer_num_ecr_valid returns -1 on error, which
                            // lands here.
                            if (num > 0)
                                dr["num"] = num;
                            else
                            {
                                await ClassErreur.AfficheErreur(dialogService, "Erreur", "Problème dans le calcul du numéro écriture", false, true, false);
                                return;
                            }
                        }
                        // All updates use the service's current transaction, and
                        // RollbackTransaction is called if anything inside fails.
                        await dataService.BeginTransactionAsync();
                        try
                        {
                            // The trigger trig_ecriture_comptable_updated is disabled before the
                            // updates and enabled again just before the commit, so the ec_num_ecr
                            // updates run with it off.
                            await dataService.ExecuteAsync("disable trigger trig_ecriture_comptable_updated  on ecriture_comptable",m_cancellationToken, null, dataService.m_currentTransaction);
                            st = "update ecriture_comptable set ec_num_ecr=@ec_num_ecr where ec_id=@ec_id";
                            foreach (EcritureComptable ec in liste_ecr)
                            {
                                // A change in any key part opens a new group and takes a new
                                // number; an entry equal to the previous one on all four reuses
                                // num_ecr. Example: with the counter at 15,000,042, three entries
                                // with one key get 15,000,043, and a following entry with another
                                // journal gets 15,000,044.
                                if (date != ec.Ec_date_ecr || jo != ec.Ec_journal || date_valid != ec.Ec_date_valid || num_ag != (ec.Ec_ag ?? 0))
                                {
                                    msg = ec.Ec_poste + " " + ec.Ec_date_ecr.ToShortDateString() + " " + ec.Ec_libelle + " " + ec.Ec_journal + " exo=" + ec.Ec_exo_cpt + " ;date valid " + ec.Ec_date_valid;
                                    date = ec.Ec_date_ecr;
                                    jo = ec.Ec_journal;
                                    date_valid = (DateTime)ec.Ec_date_valid;
                                    num_ag = (int)(ec.Ec_ag == null ? 0 : ec.Ec_ag);
                                    // The exercise row is found by a DataTable filter on ec_debut
                                    // and ec_fin. If no row encloses the date, Select returns an
                                    // empty array and the [0] index throws, which leads to
                                    // rollback.
                                    string fil = "ec_debut<='" + date.ToShortDateString() + "' and ec_fin>='" + date.ToShortDateString() + "'";
                                    // The counter is stored back in the exercise row, so it is
                                    // shared by all groups of that exercise. Numbers stay
                                    // consecutive within each exercise even when groups of
                                    // different exercises alternate.
                                    dt_exo.Select(fil)[0]["num"] = Convert.ToInt32(dt_exo.Select(fil)[0]["num"]) + 1;
                                    num_ecr = Convert.ToInt32(dt_exo.Select(fil)[0]["num"]);
                                }
                                // Each entry is updated by id with its group's number, inside the
                                // transaction.
                                await dataService.ExecuteAsync(st, m_cancellationToken,
                                             new { ec_id = ec.Ec_id, ec_num_ecr = num_ecr }, dataService.m_currentTransaction);
                                nb_ecr_num++;
                                OnProgressUpdate.Value?.Invoke(nb_ecr_a_numeroter, nb_ecr_num);

                            }
                            await dataService.ExecuteAsync("enable trigger trig_ecriture_comptable_updated  on ecriture_comptable",m_cancellationToken, null, dataService.m_currentTransaction);
                            dataService.CommitTransaction();
                        }
                        catch (Exception ex)
                        {
                            // On failure the transaction is rolled back, and no message is shown
                            // when the failure follows a cancellation request.
                            dataService.RollbackTransaction();
                            if (!m_cancellationToken.IsCancellationRequested)
                            {
                                await ClassErreur.AfficheErreur(dialogService, "Erreur lors de la modification du compte de l'écriture", ex.ToString(), false, true, false);
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors before the transaction, such as in the fetch or the counter setup, are
                // shown here.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Returns the date's year offset from 2000 and the end of the exercise period that holds
        /// the date, based on the first exercise in the list whose Ec_cloture is null. A date past
        /// that exercise's end moves the end forward by whole years until it covers the date.
        /// Example: for a date ten days after an open exercise ending in year Y, nb is 1, finexo
        /// moves one year, and the offset is Y + 1 - 2000. With no open exercise, no exercise at
        /// all or an error, it shows a message and returns (0, date).
        /// </summary>
        public static async Task<(int matrice, DateTime finexo)> ChercherAnneeComptableAsync(DateTime date,IDataService dataService,IDialogService dialogService)
        {
            try
            {

                int res = date.Year;
                DateTime finexo = date;
                List<ExerciceComptable> listexo = await ExerciceComptable.RecupListeExerciceSComptables(dataService,dialogService);
                if (listexo.Count > 0)
                {
                    // Takes the first open exercise in list order; later open exercises are not
                    // looked at.
                    ExerciceComptable? exo = listexo
                                                   .Where(x => x.Ec_cloture == null)
                                                   .FirstOrDefault();
                    if (exo != null)
                    {
                        finexo = exo.Ec_fin;
                        // Dates before the open exercise's start also get its end year. Only later
                        // dates are moved forward.
                        if (date <= finexo)
                            res = exo.Ec_fin.Year;
                        else
                        {
                            int nb = 0;
                            while (date > finexo)
                            {
                                nb++;
                                finexo = finexo.AddYears(1);
                            }
                            res = exo.Ec_fin.Year + nb;
                        }
                    }
                    else
                    {
                        await ClassErreur.AfficheErreur(dialogService, "Erreur", "Pas d'exercice comptable en cours !", false, true, false);
                        return (0, date);
                    }
                }
                else
                {
                    await ClassErreur.AfficheErreur(dialogService, "Erreur", "Pas d'exercice comptable défini !", false, true, false);
                    return (0, date);
                }
                // Subtracting 2000 gives the offset the numbering helpers multiply into their
                // block bases.
                res = res - 2000;
                return (res, finexo);

            }

            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return (0, date);
            }

        }

        /// <summary>
        /// Returns the highest ec_num_ecr already used in an exercise's block, or the block base
        /// when the block is empty. The block starts at offset × 1,000,000, where the offset is
        /// exo_cpt - 2000 when exo_cpt is positive, else what ChercherAnneeComptableAsync gives for
        /// date. Example: exo_cpt 2015 gives base 15,000,000, and the result is 15,000,042 if that
        /// is stored, or 15,000,000 if nothing is. Returns -1 on error.
        /// </summary>
        public static async Task<int> Calculer_num_ecr_valid(DateTime date, int exo_cpt, IDataService dataService, IDialogService dialogService)
        {
            try
            {

                int res =  0;

                int matrice = 0;
                int mult = 1000000;
                DateTime finexo;
                (matrice, finexo) = await ChercherAnneeComptableAsync(date, dataService, dialogService);
                if (exo_cpt > 0) matrice = exo_cpt - 2000;
                matrice *= mult;
                string st = "select  case when max(ec_num_ecr) is null then @num else max(ec_num_ecr) end as num  from ecriture_comptable   where  ";
                // A positive exo_cpt selects rows of that exercise; zero selects rows with no
                // exercise.
                if (exo_cpt > 0)
                    st +=" ec_exo_cpt=" + exo_cpt.ToString();
                else
                    st +=  " ec_exo_cpt is null ";
                // The range test keeps the max inside the block, so numbers of other years are
                // ignored.
                st += " and ec_num_ecr>=@num and ec_num_ecr<@num2 " ;
                DataTable dt = await dataService.QueryDataTableAsync(st, new { num = matrice, num2 = matrice + mult });
                res =  Convert.ToInt32(dt.Rows[0]["num"]);
                // Keeps the result from falling below the base.
                if (res < matrice) res = matrice;
                return res;
                
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return -1;
            }
        }

        /// <summary>
        /// Returns one more than the largest ec_ag strictly between 0 and 1,000,000, 1 when there
        /// is none, and 0 on error. Example: a highest ec_ag of 4711 gives 4712.
        /// </summary>
        public static async Task<int> Calculer_num_ecriture_Ec_ag(IDataService dataService, IDialogService dialogService)
        {
            // The connection string is saved here and written back in finally, so the service ends
            // with the value it had on entry.
            string stb = dataService.m_connectionString;
            try { 

                int mult = 1000000;
                int matrice = 0;
                string st = "select max(ec_ag) as id from ecriture_comptable where ec_ag>@num and ec_ag<@num2";
                CancellationTokenSource cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                int? nb = await dataService.QueryFirstOrDefaultAsync<int?>(st, new
                {
                    num = matrice,
                    num2 = matrice + mult
                });
                matrice = (nb ?? 0) + 1;
                return matrice;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return 0;
            }
            finally { dataService.m_connectionString = stb; }

        }

        /// <summary>
        /// Computes the next purchase registration number for journal AC in the exercise period
        /// that holds date. A base and a ceiling are built from Class_agence.ag_id and the year
        /// offset. The result is the larger of one past the largest numeric AC reference below the
        /// ceiling (raised to base + 1 when lower) and one past the largest fa_enregistrement in
        /// the range. It returns 0 with a message when that number is already an AC reference, and
        /// 0 on error.
        /// </summary>
        public static async Task<int> Calculer_num_fac_achat(DateTime date, IDataService dataService, IDialogService dialogService)
        {
            string stb = dataService.m_connectionString;
            try
            {
                int res = 0;

                int annee_comptable = 0;
                int matrice = 0;
                string st;
                DateTime finexo;
                (matrice, finexo) = await ChercherAnneeComptableAsync(date, dataService, dialogService);
                annee_comptable = matrice;

                int num2 = 0;
                // Offsets up to 19 use a 100,000 scale with the block at +60,000. The ceiling is
                // base + 10,000 when finexo's day is 31 and month is 12, else base + 200,000.
                // Example: ag_id 0 and offset 19 give base 1,960,000 and a ceiling of 1,970,000 or
                // 2,160,000.
                if (matrice <= 19)
                {
                    matrice = ((Class_agence.ag_id * 100 + matrice) * 100000 + 60000);
                    num2 = matrice + 200000;
                    if (finexo.Day == 31 && finexo.Month == 12)
                        num2 = matrice + 10000;
                }
                else
                {
                    // From offset 20 on, Soc_ajoute_0_fac_achat = "O" together with ag_id 0
                    // switches to a 1,000,000 scale, so offset 25 gives 25,600,000 to 25,700,000.
                    // Otherwise offset 25 gives 2,560,000 to 2,570,000.
                    if (Societe.Societe_en_cours.Soc_ajoute_0_fac_achat != null && Societe.Societe_en_cours.Soc_ajoute_0_fac_achat == "O" && Class_agence.ag_id == 0)
                    {
                        matrice = ((Class_agence.ag_id * 100 + matrice) * 1000000 + 600000);
                        num2 =  matrice + 100000;
                    }
                    else
                    {
                        matrice = ((Class_agence.ag_id * 100 + matrice) * 100000 + 60000);
                        num2 = (matrice + 10000);
                    }
                }

                // finexo becomes the day after the exercise end, so the < tests using @fin include
                // the whole last day.
                finexo = finexo.AddDays(1);
                // Only AC references of rows without exercise that pass isnumeric and contain none
                // of the listed characters are cast to bigint. The largest below the ceiling is
                // taken with no lower bound, so it can lie below the base.
                st = "select case when max(Q1.ref) is null then 0 else max(Q1.ref) end as max from " +
                       "  (select case when isnumeric(ec_ref)=1 then cast(ec_ref as bigint) else 0 end as ref  " +
                       " from ecriture_comptable   where   ec_exo_cpt is null and ec_journal='AC' " +
                       " and ec_ref not like '%.%' " +
                       " and ec_ref not like '%,%' " +
                       " and ec_ref not like '%£%' " +
                       " and ec_ref not like '%$%' " +
                       ") as Q1 " +
                       "  where Q1.ref<@num2 ";
                try
                {
                    IEnumerable<int> ens = await dataService.QueryAsync<int>(st,
                    new
                    {
                        num = matrice,
                        num2 = num2,
                        fin = finexo
                    });
                    if (ens != null)
                    {
                        res = ens.FirstOrDefault() + 1;
                        // A candidate below the base, such as a reference from an earlier block,
                        // is replaced by base + 1.
                        if (res < matrice) res = matrice + 1;
                            
                    }
                }
                catch (Exception)
                {
                    // If the aggregate query throws, the same references dated before finexo are
                    // loaded instead. The largest below the ceiling is then picked in memory with
                    // a descending DataTable sort.
                    st = "select case when isnumeric(ec_ref)=1 then cast(ec_ref as bigint) else 0 end as tri  " +
                    " from ecriture_comptable   where   ec_exo_cpt is null " +
                    " and ec_journal='AC' " +
                    " and ec_ref not like '%.%' " +
                    " and ec_ref not like '%,%' " +
                    " and ec_ref not like '%£%' " +
                    " and ec_ref not like '%$%' " +
                    " and ec_date_ecr<@fin";
                    try
                    {
                        DataTable dt = await dataService.QueryDataTableAsync(st, new
                        {
                            num = matrice,
                            num2 = num2,
                            fin = finexo
                        });
                        if (dt != null)
                        {
                            string select = "tri<" + num2.ToString();
                            if (dt.Select(select).Length >0)
                            {

                                DataTable dt2 = dt.Select(select, "tri desc").CopyToDataTable();
                                if (dt2.Rows.Count > 0)
                                    res = Convert.ToInt32(dt2.Rows[0]["tri"]) + 1;
                                else
                                    res = matrice + 1;

                            }
                            else
                                res = matrice + 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                        // When the fallback fails too, res stays 0 and the base rises by one, so
                        // the guard below sets the result to the original base + 1.
                        matrice++;
                    }

                }
                if (res < matrice) res = matrice;
                // Registrations already in facture_achat within the base and ceiling, with an
                // invoice date before finexo, push the result past their maximum when that is
                // higher. Example: a candidate of 1,960,101 and a highest registration of
                // 1,960,150 give 1,960,151.
                st = "select case when max(fa_enregistrement) is null then 0 else  max(fa_enregistrement) end as max   from facture_achat where fa_enregistrement>=@num and fa_enregistrement<@num2 and fa_date_facture<@fin ";
                DataTable dt_max = await dataService.QueryDataTableAsync(st,new
                            {
                                num = matrice,
                                num2 = num2,
                                fin = finexo
                            });
                if (dt_max != null)
                {
                    int valmax = Convert.ToInt32(dt_max.Rows[0]["max"]);
                    valmax++;
                    if (valmax > res)
                        res = valmax;

                }

                // Final check against AC rows without exercise carrying the same reference. A hit
                // shows a message box and makes the result 0, which callers must treat as failure.
                st = "select * from ecriture_comptable where ec_journal='AC' and ec_ref=@refer and ec_exo_cpt is null";
                DataTable dt5 = await dataService.QueryDataTableAsync(st, new
                {
                    refer = res.ToString()
                });
                if (dt5 != null && dt5.Rows.Count > 0)
                {
                    await dialogService.ShowMessageBox("ERREUR", "Problème dans le calcul du numéro d'enregistrement ACHAT ! Celui ci existe déjà ! " + res.ToString(), "OK");
                    res = 0;
                }
                // For offset 19, a result above 2,060,000 (19 × 100,000 + 160,000) sets the
                // company flag both in the database and in Societe.Societe_en_cours. Later offsets
                // with ag_id 0 then use the 1,000,000 scale. The flag is only written when it is
                // not already "O".
                if (annee_comptable == 19 && res > ((19 * 100000) + 160000))
                {
                    if (Societe.Societe_en_cours.Soc_ajoute_0_fac_achat == null || Societe.Societe_en_cours.Soc_ajoute_0_fac_achat != "O")
                    {
                        st = "update societe set soc_ajoute_0_fac_achat='O'";
                        await dataService.ExecuteAsync(st, null, null);
                        Societe.Societe_en_cours.Soc_ajoute_0_fac_achat = "O";
                    }
                }

                return res;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return 0;
            }

        }

        /// <summary>
        /// Next FG journal reference. The base is (ag_id × 100 + offset) × 100,000 + 80,000 and the
        /// ceiling is base + 100,000. The result is one past the largest numeric FG reference below
        /// the ceiling, and at least base + 1. Example: ag_id 0 and offset 25 give 2,580,000 to
        /// 2,680,000, and a stored 2,580,013 yields 2,580,014. A result already used as an FG
        /// reference, or an error, gives 0 with a message.
        /// </summary>
        public static async Task<int> Calculer_num_fac_fg(DateTime date, IDataService dataService,IDialogService dialogService)
        {
            try
            {
                int res = 0;

                int matrice = 0;
                string st;
                DateTime finexo;
                (matrice, finexo) = await ChercherAnneeComptableAsync(date, dataService,dialogService);


                matrice = ((Class_agence.ag_id * 100 + matrice) * 100000 + 80000);
                int num2 = matrice + 100000;
                // All numeric FG references of rows without exercise and without '.' or ',' are
                // loaded, then filtered against the ceiling in memory.
                st = "select case when isnumeric(ec_ref)=1 then cast(ec_ref as bigint) else 0 end as tri  " +
                    " from ecriture_comptable   where   ec_exo_cpt is null and ec_journal='FG' " +
                    " and ec_ref not like '%.%' " +
                    " and ec_ref not like '%,%' ";
                try
                {
                    DataTable dt = await dataService.QueryDataTableAsync(st, new
                    {
                        num = matrice,
                        num2 = num2,
                        fin = finexo
                    });

                    string select = "tri<" + num2.ToString();
                    if (dt.Select(select).Length >0)
                    {

                        DataTable dt2 = dt.Select(select).CopyToDataTable();
                        // A DataTable filter with the Max aggregate selects the row or rows
                        // holding the largest value among those below the ceiling.
                        select = "tri>=max(tri)";
                        if (dt2.Select(select).Length > 0)
                            res = Convert.ToInt32(dt2.Select(select)[0]["tri"]) + 1;
                        else
                            res = matrice + 1;

                    }
                    else
                        res = matrice + 1;
                }
                catch (Exception ex)
                {
                    await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                    // On error res stays 0 and the base rises by one, so the guard below returns
                    // the original base + 2.
                    matrice++;
                }
                // Any candidate below the base becomes base + 1.
                if (res < matrice) res = matrice + 1;
                // The duplicate check looks at FG rows of every exercise, while the reference
                // search above only reads rows without exercise.
                st = "select * from ecriture_comptable where ec_journal='FG' and ec_ref=@refer ";
                DataTable dt3 = await dataService.QueryDataTableAsync(st,
                    new
                    {
                        refer=res.ToString()
                    });
                if (dt3.Rows.Count > 0)
                {
                    await ClassErreur.AfficheErreur(dialogService, "Erreur", "Problème dans le calcul du numéro d'enregistrement FG ! Celui ci existe déjà ! " + res.ToString(), false, true, false);
                    res = 0;
                }
                return res;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return 0;
            }
        }
        /// <summary>
        /// Returns a whole percentage. The numerator is the net credit (credits minus debits) of
        /// entries in the three ec_poste ranges whose account's seventh digit is not '0'. The
        /// denominator is the net credit of all entries in those ranges. Rounding is half away from
        /// zero; a zero denominator gives 100 and an error gives -1. Example: 30,000 over 40,000
        /// gives 75.
        /// </summary>
        public static async Task<int> Calcul_prorata(DateTime date, IDataService dataService,IDialogService dialogService)
        {

            int ret = 100;
            try
            {
                ExerciceComptable? exo = await ExerciceComptable.RecupExerciceCourant(dataService,dialogService);

                // Dates after the current exercise's start use rows without exercise dated up to
                // and including date. Other dates use rows of the exercise whose period holds the
                // date, with no date limit.
                if (exo.Ec_debut<date)
                {

                    // The substring of the 8-character account text at position 7 is the seventh
                    // digit. The case expression turns a sum over no rows into 0.
                    string st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                         " from ecriture_comptable where ec_deb_cred='C' " +
                         " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                         " and ec_exo_cpt is null " +
                         " and ec_date_ecr<@dat " +
                         " and  substring(cast(ec_poste as char(8)),7,1)<>'0' ";
                    // One day is added to date so that, with <, all of the given day is included.
                    IEnumerable<decimal> ens = await dataService.QueryAsync<decimal>(st, new { dat = date.AddDays(1) });
                    List<decimal> list_res = new List<decimal>(ens);
                    decimal tax = list_res.FirstOrDefault();

                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                          " from ecriture_comptable where ec_deb_cred='D' " +
                          " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                         " and ec_date_ecr<@dat and ec_exo_cpt is null " +
                         " and  substring(cast(ec_poste as char(8)),7,1)<>'0' ";
                    ens = await dataService.QueryAsync<decimal>(st, new { dat = date.AddDays(1) });
                    list_res = new List<decimal>(ens);
                    tax = tax - list_res.FirstOrDefault();

                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                    " from ecriture_comptable where ec_deb_cred='C' " +
                    " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                         " and ec_exo_cpt is null " +
                         " and ec_date_ecr<@dat ";
                    ens = await dataService.QueryAsync<decimal>(st, new { dat = date.AddDays(1) });
                    list_res = new List<decimal>(ens);
                    decimal tot = list_res.FirstOrDefault();

                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                          " from ecriture_comptable where ec_deb_cred='D' " +
                      " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                      " and ec_date_ecr<@dat and ec_exo_cpt is null ";
                    ens = await dataService.QueryAsync<decimal>(st, new { dat = date.AddDays(1) });
                    list_res = new List<decimal>(ens);
                    tot = tot - list_res.FirstOrDefault();
                    // Rounding away from zero sends an exact half upward. Example: 1 over 8 gives
                    // 12.5, which becomes 13.
                    if (tot != 0)
                        ret = (int)Math.Round((tax / tot) * 100, 0, MidpointRounding.AwayFromZero);
                    else
                        ret = 100;
                    return ret;
                }
                else
                {
                    // Id of the exercise whose period holds date. With none, FirstOrDefault gives
                    // 0, all sums are 0, and the result is 100.
                    IEnumerable<int> ens_exo = await dataService.QueryAsync<int>("select ec_id from exercice_comptable where ec_debut<=@dat  and ec_fin>=@dat ", new { dat = date });
                    int ec_id = ens_exo.FirstOrDefault();

                    string st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                         " from ecriture_comptable where ec_deb_cred='C' " +
                    " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                         " and ec_exo_cpt=@dat " +
                         " and  substring(cast(ec_poste as char(8)),7,1)<>'0' ";
                    // @dat here carries the exercise id and is compared to ec_exo_cpt.
                    IEnumerable<decimal> ens = await dataService.QueryAsync<decimal>(st, new { dat = ec_id });
                    List<decimal> list_res = new List<decimal>(ens);
                    decimal tax = list_res.FirstOrDefault() ;

                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                    " from ecriture_comptable where ec_deb_cred='D' " +
                    " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                    " and ec_exo_cpt=@dat " +
                    " and  substring(cast(ec_poste as char(8)),7,1)<>'0' ";
                    ens = await dataService.QueryAsync<decimal>(st, new { dat = ec_id });
                    list_res = new List<decimal>(ens);
                    tax = tax - (list_res.FirstOrDefault());

                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                         " from ecriture_comptable where ec_deb_cred='C' " +
                    " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                         " and ec_exo_cpt=@dat ";
                    ens = await dataService.QueryAsync<decimal>(st, new { dat = ec_id });
                    list_res = new List<decimal>(ens);
                    decimal tot = list_res.FirstOrDefault();

                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                           " from ecriture_comptable where ec_deb_cred='D' " +
                    " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                         " and ec_exo_cpt=@dat ";
                    ens = await dataService.QueryAsync<decimal>(st, new { dat = ec_id });
                    list_res = new List<decimal>(ens);
                    tot = tot - (list_res.FirstOrDefault());
                    // A zero denominator, for instance an exercise with no entries in the ranges,
                    // returns 100 rather than dividing.
                    if (tot != 0)
                        ret = (int)Math.Round((tax / tot) * 100, 0, MidpointRounding.AwayFromZero);
                    else
                        ret = 100;
                    return ret;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return -1;
            }

        }
        /// <summary>
        /// Same ratio as Calcul_prorata with two differences. The switch between the open period
        /// and an exercise depends on the latest ec_debut in exercice_comptable. In the open period
        /// the numerator also takes six listed accounts, each with '0' as seventh digit, so the
        /// digit test alone would leave them out. The exercise branch has no such additions.
        /// </summary>
        public static async Task<int> Calcul_prorata_avec_carbu(DateTime date, IDataService dataService, IDialogService dialogService)
        {

            int ret = 100;
            try
            {
                // min_date receives max(ec_debut), the start of the latest stored exercise.
                string st = "select max(ec_debut) from exercice_comptable";

                IEnumerable<DateTime> ens = await dataService.QueryAsync<DateTime>(st, null);
                List<DateTime> list_res = new List<DateTime>(ens);
                DateTime min_date = list_res.FirstOrDefault();
                // Dates after that start use rows without exercise up to and including date.
                if (min_date < date)
                {

                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                         " from ecriture_comptable where ec_deb_cred='C' " +
                         " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                         " and ec_exo_cpt is null " +
                         " and ec_date_ecr<@dat " +
                         " and  (substring(cast(ec_poste as char(8)),7,1)<>'0' " +
                         " or  ec_poste =70700103" +
                         " or  ec_poste =70700102" +
                         " or  ec_poste =70700106" +
                         " or  ec_poste =70700107" +
                         " or  ec_poste =70700108" +
                         " or  ec_poste =70700109" + "  )";

                    // One day is added so that all of the given day counts.
                    IEnumerable<decimal> ens_dec = await dataService.QueryAsync<decimal>(st, new { dat = date.AddDays(1) });
                    List<decimal> list_dec = new List<decimal>(ens_dec);
                    decimal tax = list_dec.FirstOrDefault();

                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                          " from ecriture_comptable where ec_deb_cred='D' " +
                          " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                         " and ec_date_ecr<@dat and ec_exo_cpt is null " +
                         " and  (substring(cast(ec_poste as char(8)),7,1)<>'0' " +
                         " or  ec_poste =70700103" +
                         " or  ec_poste =70700102" +
                         " or  ec_poste =70700106" +
                         " or  ec_poste =70700107" +
                         " or  ec_poste =70700108" +
                         " or  ec_poste =70700109" + "  )";

                    ens_dec = await dataService.QueryAsync<decimal>(st, new { dat = date.AddDays(1) });
                    list_dec = new List<decimal>(ens_dec);
                    tax = tax - (list_dec.FirstOrDefault());

                    // The denominator takes every account in the three ranges, with no digit test
                    // and no listed accounts.
                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                    " from ecriture_comptable where ec_deb_cred='C' " +
                    " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                         " and ec_exo_cpt is null " +
                         " and ec_date_ecr<@dat ";
                    ens_dec = await dataService.QueryAsync<decimal>(st, new { dat = date.AddDays(1) });
                    list_dec = new List<decimal>(ens_dec);
                    decimal tot = list_dec.FirstOrDefault();

                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                          " from ecriture_comptable where ec_deb_cred='D' " +
                    " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                    " and ec_date_ecr<@dat and ec_exo_cpt is null ";
                    ens_dec = await dataService.QueryAsync<decimal>(st, new { dat = date.AddDays(1) });
                    list_dec = new List<decimal>(ens_dec);
                    tot = tot - list_dec.FirstOrDefault();
                    // Same rounding and zero-denominator rule as Calcul_prorata.
                    if (tot != 0)
                        ret = (int)Math.Round((tax / tot) * 100, 0, MidpointRounding.AwayFromZero);
                    else
                        ret = 100;
                    return ret;
                }
                else
                {
                    // Other dates read the exercise holding the date; with none the id is 0 and
                    // the result is 100.
                    IEnumerable<int> ens_exo = await dataService.QueryAsync<int>("select ec_id from exercice_comptable where ec_debut<=@dat  and ec_fin>=@dat ", new { dat = date });
                    int ec_id = ens_exo.FirstOrDefault();

                    // The numerator here uses only the digit test, without the listed accounts.
                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                         " from ecriture_comptable where ec_deb_cred='C' " +
                         " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                         " and ec_exo_cpt=@dat " +
                         " and  substring(cast(ec_poste as char(8)),7,1)<>'0' ";

                    IEnumerable<decimal> ens_dec = await dataService.QueryAsync<decimal>(st, new { dat = ec_id });
                    List<decimal> list_dec = new List<decimal>(ens_dec);
                    decimal tax = list_dec.FirstOrDefault();

                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                    " from ecriture_comptable where ec_deb_cred='D' " +
                    " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                    " and ec_exo_cpt=@dat " +
                    " and  substring(cast(ec_poste as char(8)),7,1)<>'0' ";

                    ens_dec = await dataService.QueryAsync<decimal>(st, new { dat = ec_id });
                    list_dec = new List<decimal>(ens_dec);
                    tax = tax - (list_dec.FirstOrDefault());

                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                         " from ecriture_comptable where ec_deb_cred='C' " +
                         " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                         " and ec_exo_cpt=@dat ";
                    ens_dec = await dataService.QueryAsync<decimal>(st, new { dat = ec_id });
                    list_dec = new List<decimal>(ens_dec);
                    decimal tot = list_dec.FirstOrDefault();

                    st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                           " from ecriture_comptable where ec_deb_cred='D' " +
                    " and ( (ec_poste>=70000000 and ec_poste<71000000) " +
                         " or (ec_poste>=75000000 and ec_poste<76000000) " +
                         " or (ec_poste>=77000000 and ec_poste<78000000) ) " +
                         " and ec_exo_cpt=@dat ";
                    ens_dec = await dataService.QueryAsync<decimal>(st, new { dat = ec_id });
                    list_dec = new List<decimal>(ens_dec);
                    tot = tot - list_dec.FirstOrDefault();
                    // The result is the rounded ratio times 100, or 100 when the exercise's net
                    // credit in the ranges is zero.
                    if (tot != 0)
                        ret = (int)Math.Round((tax / tot) * 100, 0, MidpointRounding.AwayFromZero);
                    else
                        ret = 100;
                    return ret;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return -1;
            }

        }
    }
}
