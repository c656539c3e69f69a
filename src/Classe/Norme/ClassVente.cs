/*
 * Records one point-of-sale sale in the database and, when the register option is off, its
 * accounting entries. CreerVente first checks the lines against the payments and loads cached
 * reference lists through ChargerTables. For a credit customer it then either writes a delivery
 * note through Creer_bl or writes an invoice numbered by Calcule_fac_vente_num. After that it
 * writes a signed ticket, signed sale lines, payments or cash movements, loyalty points, cheques
 * and side records, and it updates the post's compteur row last. Every step shares one parameter
 * dictionary, grown or overwritten through Ajouterparam, together with static settings that
 * callers set before the call.
 */
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Classe.Norme;
using BraleZo.Siteweb.Classe.Stocks.Articles;
using BraleZo.Siteweb.Classe.Parametres;
using BraleZo.Siteweb.Services;
using Ionic.Zip;
using ClosedXML.Excel;
using MudBlazor;
using System.Collections;
using System.Data;
using BraleZo.Siteweb.Classe.Compta;

namespace BraleZo.Siteweb.Classe.Norme;

/// <summary>
/// Every member is static, so each setting below is shared by all callers in the process and keeps
/// its value from one sale to the next until a caller changes it.
/// </summary>
public class ClassVente
{

    /// <summary>
    /// Ticket-number window for the clock check: when a sale looks older than the post's last
    /// ticket, the follow-up query only looks at tickets numbered above the current number minus
    /// this value.
    /// </summary>
    private static int nb_ticket_limite_erreur = 30;
    /// <summary>
    /// Text of the latest failure, for callers that run with AfficheMessageBox off. Most failures
    /// overwrite it; the signature failures append to it with a line break.
    /// </summary>
    public static string mess_erreur = "";

    /// <summary>
    /// When false, most failures only fill mess_erreur. Catch blocks, the amount mismatch report
    /// and several other paths still open a dialog regardless.
    /// </summary>
    public static bool AfficheMessageBox = true;

    /// <summary>
    /// When true, CreerVente shows the fac_id it received before numbering the invoice, and
    /// Creer_bl shows an extra dialog after a failure.
    /// </summary>
    public static bool debug = false;

    /// <summary>
    /// Sentinel date. dateExt is compared with it to know whether an external date was supplied,
    /// and a cheque whose due date equals it counts as cashed at once.
    /// </summary>
    public static DateTime date_null = Convert.ToDateTime("01/01/1900");

    /// <summary>
    /// Degraded-mode flag as read by CreerVente. It blocks immediate invoicing of a credit sale,
    /// bases the fv_id range on the post instead of the agency, skips the manual stock decrement
    /// and skips copying counters to the degraded base. Calcule_fac_vente_num uses its own
    /// parameter of the same name instead.
    /// </summary>
    private static bool estDegrade = false;

    /// <summary>
    /// With estDegrade off, enables the decrement of stock_manuel_article quantities for lines
    /// written to vente_stock_fac.
    /// </summary>
    private static bool estCaisse = false;

    /// <summary>
    /// Default sale stock. It is used for the invoice, delivery note, immediate vente_stock_fac
    /// rows and stock movements whenever the caller's stock argument is 0 or less.
    /// </summary>
    public static int stockVenteId = 1;

    /// <summary>
    /// Data origin written on every sale line. "IN" turns on the clock check against the post's
    /// last ticket; "EX" lets a set dateExt replace the current time as the sale date.
    /// </summary>
    public static string origine_donnees = "IN";

    /// <summary>
    /// Invoice type written into fv_type. Creer_bl does not use it and passes an empty type of its
    /// own.
    /// </summary>
    public static string fv_type = "";

    /// <summary>
    /// Free invoice mode: the invoice number is the num_bl typed by the user instead of a computed
    /// one. The invoice date and the accounting date become the delivery date, and the sale
    /// timestamp becomes the validation date.
    /// </summary>
    public static bool factureLibre = false;

    /// <summary>
    /// Swaps the invoice and validation dates like factureLibre, but keeps the computed invoice
    /// number.
    /// </summary>
    public static bool datefactureLibre = false;

    /// <summary>
    /// Optional name and address printed on the next invoice. It is written against the invoice
    /// number and then set back to null, so it applies to one invoice only.
    /// </summary>
    public static Info_fac_divers info_fac_div = null;
    

    /// <summary>
    /// Sale date used when origine_donnees is "EX" and this differs from date_null.
    /// </summary>
    public static DateTime dateExt = Convert.ToDateTime("01/01/1900");
    /// <summary>
    /// When true and the register option is off, each managed article has its stock value, stock
    /// quantity and stock positions reduced by the quantity sold.
    /// </summary>
    public static bool vente_modif_stock = true;

    /// <summary>
    /// When true, each payment of an immediately invoiced customer sale also gets a row in
    /// accompte_client, linked to the payment's sequence id.
    /// </summary>
    public static bool accompte = false;
    

    /// <summary>
    /// When not blank, replaces the "VE" journal code on sale entries.
    /// </summary>
    public static string agence_journal_vente = "";
    /// <summary>
    /// When not blank, replaces the "CA" journal code on payment entries.
    /// </summary>
    public static string agence_journal_caisse = "";
    /// <summary>
    /// When not blank, appended to account titles so each agency's accounts get distinct names.
    /// </summary>
    public static string agence_libelle_ecriture = "";
    /// <summary>
    /// When above 0, added to the computed account numbers of line and family entries, separating
    /// agencies inside one chart.
    /// </summary>
    public static int agence_id_ecriture = 0;

    /// <summary>
    /// When true, loyalty points become the sum of HT plus TVA over lines with no discount, which
    /// replaces the amount-based count.
    /// </summary>
    public static bool pts_fidel_sur_vente_non_remise = false;
    
    /// <summary>
    /// When above 0, gift lines marked "CADEAU FIDELITE" are recorded under this family, and their
    /// posting account is taken from their real family.
    /// </summary>
    private static int ppf_famille_cadeau = 0;
    /// <summary>
    /// Reset to false at the start and at the end of every CreerVente call.
    /// </summary>
    public static bool kdoAleatoire = false;

    /// <summary>
    /// Delivery-note number typed by the user. Creer_bl then refuses a missing number, and an
    /// immediate invoice with a typed number also creates that delivery note and links it to the
    /// invoice.
    /// </summary>
    public static bool blLibre=false;

    /// <summary>
    /// When false, a credit customer's payments go to mvt_caisse as cash movements instead of
    /// reglement rows.
    /// </summary>
    private static bool utiliseReglement = true;
    /// <summary>
    /// Together with _tout_art, writes one vente_vendeur row per passed line. A seller id of 0 only
    /// raises a warning.
    /// </summary>
    public static bool _vente_vendeur = false;
    /// <summary>
    /// Stock written on vente_stock_fac rows for lines still to deliver (code_stock 200 or more); 0
    /// or less falls back to stock 1.
    /// </summary>
    public static int stockDepot = 0;
    /// <summary>
    /// Immediate invoicing of credit sales. When false, a credit customer's payments are kept off
    /// the sale lines and recorded as cash movements. When true, they become reglement rows like a
    /// cash sale.
    /// </summary>
    public static bool estFacturationImmediate = false;
    /// <summary>
    /// Only with this set is a positive discount rate stored on the invoice (fv_escompte). The
    /// accounting discount entries depend on tauxEscompte alone.
    /// </summary>
    private static bool escompte = false;
    /// <summary>
    /// Lets element lines of a "P" lot carry up to 60 characters of the article label instead of
    /// 30.
    /// </summary>
    private static bool longLib = false;
    /// <summary>
    /// When true, every passed line with code_stock 0 or above also gets a vente_stock_fac row that
    /// tells which stock serves it.
    /// </summary>
    private static bool multiStockVente = false;
    /// <summary>
    /// See _vente_vendeur.
    /// </summary>
    private static bool _tout_art = false;
    /// <summary>
    /// When true and a num_bl is given, the invoice stores that number in fv_ref_bl.
    /// </summary>
    private static bool facRefBL = false;

    /// <summary>
    /// Invoice numbers have the form (prefix*100 + two-digit year) * 1,000,000 + sequence, where
    /// the prefix is the agency, or the post in degraded mode. For agency 3 in a year ending in 24,
    /// the base is 324000000, the search covers the open range 324000000 to 325000000, and a
    /// highest existing number of 324000057 gives 324000058. Returns -1 when the accounting date
    /// check fails, the fiscal year is unusable or anything throws.
    /// </summary>
    public static async Task<int> Calcule_fac_vente_num(DateTime date,int numAgence,int numPoste,bool estDegrade, IDataService dataService, IDialogService dialogService)
    {
        try
        {
            // A negative agency counts as agency 0, which keeps the number positive.
            if (numAgence < 0)
            {
                numAgence = 0;
            }

            //trouver le numero de facture
            int mult = 1000000;
            // Truncating to the day matters for the fiscal-year comparison further on: a sale late
            // on the last day of the year must not count as after the year end.
            date = date.Date;
            // The prefix*100 + year part must stay at or below 2147 for the range to fit an int.
            // That holds for every year when the prefix is 20 or less.
            int matrice_fac = (numAgence * 100 + Convert.ToInt32(date.Year.ToString().Substring(2, 2))) * mult;
            if (estDegrade)
            {
                // In degraded mode the post number replaces the agency, so each offline post
                // numbers within its own range.
                matrice_fac = (numPoste * 100 + Convert.ToInt32(date.Year.ToString().Substring(2, 2))) * mult;
            }

            // The bounds are exclusive on both ends, so the base itself is never found by the
            // query.
            Dictionary<string, object> params_sql = new Dictionary<string, object>
            {
                {"deb", matrice_fac },
                {"fin", matrice_fac + mult }
            };

            // Highest invoice number already used in the range; each new invoice number is that
            // value plus one.
            string st = "SELECT max(fv_fac_num) as fac FROM facture_vente where fv_fac_num>@deb and fv_fac_num<@fin";
            IEnumerable<int> table_exo = await dataService.QueryAsync<int>(st, params_sql);

            int num_fac = matrice_fac;
            if (table_exo != null)
            {
                int v_fac = table_exo.First();
                num_fac = table_exo.First();
            }

            // When nothing higher is found, the base is used, so the first invoice of a range is
            // base + 1, for example 324000001.
            if (matrice_fac > num_fac) { num_fac = matrice_fac; }
            //avec compta

            if (Parametrage.m_parametrage.Param_compta.ToUpper() != "N")
            {
                //recuperation exercice

                if (!await VerificationComptable.VerifierDate(date, dataService, dialogService))
                {
                    return -1;
                }

                // The year digits come from the current fiscal year's end date, held in
                // dateDebExoCpt, rather than from the calendar year.
                ExerciceComptable exoCblerec = await ExerciceComptable.RecupExerciceCourant(dataService, dialogService);
                DateTime dateDebExoCpt = exoCblerec.Ec_fin;

                // An end date before the fixed threshold date means the fiscal year is not set up,
                // and numbering stops with -1.
                if (dateDebExoCpt < Convert.ToDateTime("01/01/2000"))
                {
                    mess_erreur = "Probleme dans l'année comptable : " + dateDebExoCpt.ToShortDateString();
                    if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Probleme dans l'année comptable : " + dateDebExoCpt.ToShortDateString(), false, true); }
                    return -1;

                }
                // Moves the year end forward one year at a time until it is on or after the sale
                // day. A year end in year 23 with a sale later in year 23 moves to year 24, so the
                // invoice takes the digits 24.
                while (date > dateDebExoCpt)
                {
                    dateDebExoCpt = dateDebExoCpt.AddYears(1);
                }

                // In the accounting path the base always uses numAgence, even in degraded mode,
                // and the search starts again in the fiscal year's range.
                matrice_fac = (numAgence * 100 + Convert.ToInt32(dateDebExoCpt.Year.ToString().Substring(2, 2))) * mult;
                params_sql["deb"] = matrice_fac;
                params_sql["fin"] = matrice_fac + mult;

                // on regarde si le num fac est deja present dans l'annee en cours
                st = "SELECT max(fv_fac_num) as fac FROM facture_vente where fv_fac_num>@deb and fv_fac_num<@fin";
                table_exo = await dataService.QueryAsync<int>(st, params_sql);

                num_fac = matrice_fac;
                if (table_exo != null)
                {
                    int v_fac = table_exo.First();
                    num_fac = table_exo.First();
                }

                if (matrice_fac > num_fac) { num_fac = matrice_fac; }

                // With accounting on, the number comes from the fiscal-year range, and the
                // calendar-year result computed above is dropped.
                return num_fac + 1;
            }

            return num_fac + 1;
        }
        catch (Exception err)
        {
            // Any exception is shown and turned into -1, which CreerVente treats as a failed
            // numbering and rolls back.
            await ClassErreur.AfficheErreur(dialogService, "Erreur", err.ToString(), false, true);
            return -1;
        }

    }

    /// <summary>
    /// Loads the cached static lists that CreerVente reads: TVA rates, families, lot elements,
    /// payment modes and the loyalty settings. With force false, a list that is already loaded is
    /// kept.
    /// </summary>
    public static async Task ChargerTables(IDataService dataService, IDialogService dialogService, bool force, string nomSocetMaj)
    {
        string st_err = "";
        try
        {
            // st_err names the list being loaded so the error dialog tells which one failed.
            // Exceptions are shown but not rethrown, so the sale continues with whatever lists are
            // loaded.
            st_err = " tva";
            //recupertaion des tva
            await Compta.Tva.RecupererTvaStatic(force, dataService, dialogService);
            st_err = " familles";
            await Stocks.Articles.Famille.RecupererFamillesStatic(force, dataService, dialogService);
            await Elem_lot.RecupererElemLotStatic(force, dataService, dialogService);

            st_err = " mode reglement";
            //recuperation
            await ModeReglement.RecupererListeModeReglementStatic(force, dataService, dialogService);
            st_err = " params pts fidel";
            await Parametres.Param_points_fidele.RecupererListeStatic(force, dataService, dialogService);
            st_err = " famille points";
            await Parametres.Famille_points.RecupererListeStatic(force, dataService, dialogService);
            await Parametres.Seuil_ajout_points.RecupererListeStatic(force, dataService, dialogService);
            await Parametres.Points_fidelite_famille.RecupererListeStatic(force, dataService, dialogService);

        }
        catch (Exception err) { await ClassErreur.AfficheErreur(dialogService, "Erreur", st_err + "\n" + err.ToString(), false, true); }

    }

    /// <summary>
    /// Returns (success, sale date, invoice number, delivery-note number, ticket number, fac_id),
    /// or false with -1 numbers on failure. With OpenAndClose the method opens and commits its own
    /// transaction; otherwise the caller owns it. The invoice number stays 0 unless a credit sale
    /// is invoiced at once. The ticket, sale, payment and movement counters are read per post and
    /// written back at the end.
    /// </summary>
    public static async Task<(bool,DateTime,int,int,long,int)> CreerVente(IDataService dataService, IDataService dataServiceDegrade,
     IDialogService dialogService,
        bool OpenAndClose, int util, int caisse, int sous_caisse, int num_bl, int num_cli,
        string cli_nom, int vendeur, DateTime _date_liv,
        bool facturer, decimal tauxEscompte, int pompe, int pompiste,
        int stock, List<Class_ligne_vente> tab_lignes, List<Reglement> tab_regl, List<Class_cheq_encaiss> tab_infos_cheq
        , string[] _tab_comm, int _devis_id, List<Class_menu> _liste_menu, Class_commande_menu _commande_menu, string _divers,
        int _compte_soc, decimal _ttc, decimal _a_rendre, int _reservation_client_id, string _remarque
        , int _client_fidele, int _pts_a_retirer, int _kdo_id, bool _express, int veh_id, int km, string _ticket_tamoil
        ,string _carte_station_code, long ticketNumAnulle, string comTicketAnnule, int fac_id, List<Registre_carburant> tab_registre_carb,
        string ref_bon_commande,int numPoste,int numAgence,string nomSocetMaj)

    {

        // Sale timestamp used for every row. Only an "EX" origin with a real dateExt replaces the
        // clock.
        DateTime date = System.DateTime.Now;
        if (dateExt != date_null && origine_donnees == "EX")
        {
            date = dateExt;
        }

        // A company-account sale is never tied to a customer and takes no payments. Any given
        // payments are dropped, so every payment step further on is skipped.
        if (_compte_soc > 0)
        {
            num_cli = 0;
            if (tab_regl != null && tab_regl.Count > 0)
            {
                tab_regl = null;
                mess_erreur = "Problème Vente en compte société : " + _compte_soc.ToString() + " avec mode de règlement...";
                if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Problème Vente en compte société : " + _compte_soc.ToString() + " avec mode de règlement...\nLe règlement va être supprimé !", false, true); }
            }
        }

        // facNum is only set by the immediate-invoice path. blNum starts as the caller's num_bl
        // and is replaced by a created delivery note's number.
        int facNum = 0;
        int blNum = 0;
        long ticketNum = 0;
        bool regl = false;
        bool encaiss = false;
        string st_err = "";
        // Running total of HT plus TVA over the sale rows actually inserted. For a cash sale it
        // must equal the net payments before the sale is committed.
        decimal MontantVenteVerif = 0;
        string stsql = "";

        try
        {
            // Reset at the start, and again at the end.
            kdoAleatoire = false;
            int num_doc = 0;
            int numAgv = numAgence;
            int stockAff = stock;
            bool vente_caisse = false;
            blNum = num_bl;
            st_err = "verif montants ventes et regl";
            if (num_cli <= 0 && tab_regl != null && _compte_soc <= 0)
            {
                string stV = "";
                string stR = "";
                decimal totalTTCventes = 0;
                decimal totalTTCreglement = 0;
                foreach (Class_ligne_vente lig in tab_lignes)
                {
                    // Null entries in the line list are skipped in every loop of this method,
                    // except the loyalty loops further down.
                    if (lig == null) continue;
                    stV = stV + "\nid=" + lig.art_id.ToString() + " " + lig.lib + " " + (lig.ht + lig.tva).ToString();
                    totalTTCventes += (lig.ht + lig.tva);
                }
                foreach (Reglement reg in tab_regl)
                {
                    totalTTCreglement += reg.montant - reg.a_rendre;
                    stR = stR + "\n reglement " + reg.libelle + " mt=" + reg.montant.ToString() + " a rendre " + reg.a_rendre.ToString();
                }
                if (totalTTCreglement != totalTTCventes)
                {
                    mess_erreur = "Montant des ventes différent des reglements " + stV + "\n" + stR;
                    if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Montant des ventes différent des reglements ", stV + "\n" + stR, false, true); }
                    // This second dialog is shown whatever AfficheMessageBox says, with a
                    // timestamp in its title.
                    await ClassErreur.AfficheErreur(dialogService, "Montant des ventes différent des reglements " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString(), stV + ";" + stR, false, true);
                    return (false, System.DateTime.Now, -1, -1, -1, -1);
                }
            }


            // Loads the reference lists with force false, so an already loaded list is reused.
            // Later lookups with First() on these lists throw when an id is missing, which ends in
            // the outer catch and a rollback.
            await ChargerTables(dataService, dialogService, false, nomSocetMaj);

            // Register end date, used to number invoices. It stays today when the register option
            // is off.
            var fincaisse = System.DateTime.Today;

            // One dictionary feeds every statement of the sale. Keys set to null are placeholders
            // that later steps overwrite, so a value set for one statement is still bound by every
            // later statement that names the same key. A sub-register of 0 or less and a seller of
            // 0 or less are stored as null.
            Dictionary<string, object> params_sql = new Dictionary<string, object>
            {
                {"v_caisse",caisse},
                {"v_sous_caisse",sous_caisse>0?(object)sous_caisse:null},
                {"v_date",date},
                {"v_util",util},
                {"v_art",null},
                {"v_ref",null},
                {"v_libelle",null},
                {"v_famille",null},
                {"v_qte",null },
                {"v_pruht",null },
                {"v_ht",null },
                {"v_tva",null },
                {"v_ctva",null},
                {"v_modp",null},
                {"v_client",null},
                {"v_poste",numPoste },
                {"agence",numAgence },
                {"num",null },
                {"v_divers",null },
                {"v_remise",null },
                {"v_bl",null },
                {"v_fac",null },
                {"v_transf",null },
                {"v_imput",null},
                 {"v_id_seq",null},
                 {"v_signature",null},
                 {"v_origine_donnees",null},
                 {"v_ticket",null},
                {"v_agence" ,numAgence},


                {"pd_date",date},
                {"pd_date_max_poste",null},
                {"pd_util",util},
                {"pd_poste",numPoste},

                {"fv_vendeur", vendeur>0?(object)vendeur:null},

                {"blv_date",_date_liv},
                {"fv_date",(factureLibre||datefactureLibre)?_date_liv:date.Date},
                {"fv_date_valid",(factureLibre||datefactureLibre)?date:_date_liv},

                {"mat",null},
                {"mat1",null },
            };

            // Reads the register row; a missing row throws and ends in the outer catch. A register
            // with a closing date refuses the sale.
            if (Parametrage.m_parametrage.Param_caisse != "N")
            {
                //recupration fin de caisse
                st_err = "gestion caisse cais fin";
                stsql = "select  *  from caisse where cais_id=@v_caisse ";
                DataTable table_caisse = await dataService.QueryDataTableAsync(stsql, params_sql);
                // Only the day of the register end is kept; it picks the invoice year.
                fincaisse = Convert.ToDateTime(table_caisse.Rows[0]["cais_fin"]).Date;
                //on verifie que ce poste du compteur n'est pas deja utilisé par une autre caisse , sinon stop
                if (table_caisse.Rows[0]["cais_date_cloture"].ToString().Trim().Length > 0)
                {
                    // Rolls back on the data service before the method's own transaction is opened
                    // further down.
                    dataService.RollbackTransaction();
                    mess_erreur = "Vous ne pouvez pas enregistrer de vente ! cette caisse a deja ete cloturée ! veuillez relancer le programme !";
                    if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Vous ne pouvez pas enregistrer de vente ! cette caisse a deja ete cloturée ! veuillez relancer le programme !", false, true); }
                    return (false, System.DateTime.Now, -1, -1, -1, -1);
                }

                // Marks the sale as made under the register option, a condition for "m" menu
                // lines.
                vente_caisse = true;
            }


            // Opened only after the register checks, and only when the caller left the transaction
            // to this method.
            if (OpenAndClose)
            {
                await dataService.BeginTransactionAsync();
            }





            //suppression des ardp
            string st_del_ardp = "delete from vente_ardp where va_art=@v_art and va_date=@v_date and va_caisse=@v_caisse";

            //controle de localisation du poste
            /// le ticket actuel doit avoir une date postereure a la derniere date de tout les postes sinon c'est que le pc n'a pas la bonne date

            stsql = "select  case when max(t_horodatage) is null then '01/01/1900'  else max(t_horodatage) end   as date from ticket where t_code_caisse=@v_poste ";
            // Newest ticket timestamp recorded for this post. The query returns the fixed sentinel
            // when the post has no ticket yet.
            IEnumerable<DateTime> dtmx = await dataService.QueryAsync<DateTime>(stsql, params_sql);
            DateTime dateMax = dtmx.First();
            // An internal sale dated before the post's last ticket points to a wrong machine
            // clock. It is reported and logged, but the sale is still recorded.
            if (origine_donnees == "IN" && date < dateMax)
            {
                //recuperation numticket
                var (ticketNumControle, premSignControle, signatureControle) = await ClassFonctions.NumeroTicket(dataService, dialogService, numPoste, nomSocetMaj);

                // num bounds the follow-up query to the last nb_ticket_limite_erreur ticket
                // numbers. With a current number of 1050, it covers tickets above 1020.
                params_sql["num"] = ticketNumControle - nb_ticket_limite_erreur;
                stsql = "select  case when max(t_horodatage) is null then '01/01/1900'  else max(t_horodatage) end   as date from ticket where t_code_caisse=@v_poste and t_numero>@num";
                IEnumerable<DateTime> dtmxl = await dataService.QueryAsync<DateTime>(stsql, params_sql);
                DateTime dateMaxl = dtmx.First();
                if (date < dateMax)
                {
                    mess_erreur = "Problème dans les dates , la dernière vente enregistrée à " + dateMax.ToShortDateString() + " " + dateMax.ToLongTimeString() + "." + dateMax.Millisecond.ToString() +
                                  " a une date supérieure a celle-ci " + date.ToShortDateString() + " " + date.ToLongTimeString() + "." + dateMax.Millisecond.ToString() +
                                  " !\nVeuillez vérifier la date et heure de votre machine";
                    if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Problème dans les dates", "La dernière vente enregistrée à " + dateMax.ToShortDateString() + " " + dateMax.ToLongTimeString() + "." + dateMax.Millisecond.ToString() + " a une date supérieure a celle-ci " + date.ToShortDateString() + " " + date.ToLongTimeString() + "." + dateMax.Millisecond.ToString() + " !\nVeuillez vérifier la date et heure de votre machine", false, true); }

                    //on creer un probleme de date pour sortie tickets rapides
                    stsql = "if not exists (select pd_id from probleme_date where  pd_date_max_poste=@pd_date_max_poste and pd_poste=@pd_poste) " +
                        " insert into probleme_date (pd_date,pd_poste,pd_util,pd_date_max_poste) " +
                        " values (@pd_date,@pd_poste,@pd_util,@pd_date_max_poste)";
                    // probleme_date gets one row per post and last-ticket date, because the insert
                    // only runs when that pair is not yet there.
                    params_sql["pd_date"] = date;
                    params_sql["pd_date_max_poste"] = dateMax;
                    params_sql["pd_util"] = util;
                    params_sql["pd_poste"] = numPoste;
                    // Runs inside the current transaction, so a later rollback also removes this
                    // log row.
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    //fin maj problemedate



                }
            }
            //on regarde la liste des TVA
            st_err = "mise en liste des montants par taux de tva";
            // Groups lines with art_id above 0 by TVA code. Two lines with code 2, HT 10 and 5 and
            // TVA 2 and 1, give one entry with HT 15 and TTC 18. totHT and totTTC sum the same
            // lines, and nbLignes counts them.
            Hashtable taux_tva_articles = new Hashtable();
            decimal totHT = 0;
            decimal totTTC = 0;
            int nbLignes = 0;
            foreach (Class_ligne_vente lig in tab_lignes)
            {
                if (lig != null)
                {
                    if (lig.art_id > 0)
                    {
                        nbLignes++;
                        totHT = totHT + lig.ht;
                        totTTC = totTTC + (lig.ht + lig.tva);

                        //pour les tva 
                        string st_tva = lig.ctva.ToString();
                        if (taux_tva_articles.ContainsKey(st_tva))
                        {
                            ((ClassFonctions.MontantTtcTaux)taux_tva_articles[st_tva]).HT = ((ClassFonctions.MontantTtcTaux)taux_tva_articles[st_tva]).HT + (lig.ht);
                            ((ClassFonctions.MontantTtcTaux)taux_tva_articles[st_tva]).TTC = ((ClassFonctions.MontantTtcTaux)taux_tva_articles[st_tva]).TTC + (lig.ht + lig.tva);

                        }
                        else
                        {
                            // The first line of a code creates the entry with that code's rate
                            // from the cached TVA list.
                            ClassFonctions.MontantTtcTaux cle = new ClassFonctions.MontantTtcTaux(lig.tva + lig.ht, Tva.Liste_tva_static.Where(x => x.Tva_id == lig.ctva).First().Tva_taux, lig.ht, lig.ctva, (lig.tva + lig.ht));
                            taux_tva_articles.Add(st_tva, cle);

                        }
                    }
                }
            }
            //trier une liste a partir d'un htable 
            // on creer une liste avec nos elements composés du code famille du hashtable et du cbtva
            List<ClassFonctions.MontantTtcTaux> l_taux = new List<ClassFonctions.MontantTtcTaux>();
            // A Hashtable has no set iteration order, so the groups are copied to a list and
            // sorted with CompareTaux. The breakdown rows and the signatures then see the codes in
            // a stable order.
            foreach (string cle in taux_tva_articles.Keys)
            {
                l_taux.Add((ClassFonctions.MontantTtcTaux)taux_tva_articles[cle]);
            }
            // on trie cette liste
            l_taux.Sort(ClassFonctions.MontantTtcTaux.CompareTaux);

            // Payment mode stored on sale lines: the first payment's mode, except for credit sales
            // that do not record payments here, where it stays null.
            if (tab_regl != null && tab_regl.Count > 0)
            {
                if ((num_cli > 0 && !utiliseReglement) || (num_cli > 0 && !estFacturationImmediate))
                {
                    params_sql["v_modp"] = null;
                }
                else
                {
                    params_sql["v_modp"] = tab_regl[0].mode;
                }
            }
            //si client comptant
            params_sql["v_client"] = null;
            /// si numbl >0 on est en facturation differe au sein d'une caisse
            /// alors poste centralisateur a la place du poste de charge de l'article
            if (num_bl > 0 || facNum > 0)
            {
                params_sql["v_imput"] = Parametrage.Poste_client_centralisateur;
            }
            //on controle le numero de caisse du nsocette s'il est different de 0
            if (caisse <= 0 && Parametrage.m_parametrage.Param_caisse != "N")
            {
                // The register number is checked only after the transaction is open; with the
                // register option, 0 or less cancels the sale.
                dataService.RollbackTransaction();
                mess_erreur = "Le n° de caisse doit etre > 0 !";
                if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Le n° de caisse doit etre > 0 !", false, true); }
                return (false, System.DateTime.Now, -1, -1, -1, -1);
            }

            //si facturation immediate on calcule le numero de fac
            if (num_cli > 0)
            {
                // Customer sale: without facturer a delivery note is created. In degraded mode
                // without immediate invoicing, it is also a delivery note. Otherwise the invoice
                // is written at once.
                st_err = "vente a credit";
                num_doc = 1;
                if (!facturer)
                {
                    st_err = "creer bl";
                    // Creer_bl writes outside the transaction, so a rollback further on does not
                    // remove the note.
                    var (succes1, blNum1) = await Creer_bl(dataService, dialogService, num_cli, num_bl, numPoste, stockAff, stockVenteId, util, blLibre, ref_bon_commande, date);
                    if (!succes1)
                    {
                        dataService.RollbackTransaction();
                        return (false, System.DateTime.Now, -1, -1, -1, -1);
                    }
                    blNum = blNum1;
                    params_sql["v_bl"] = blNum;
                }
                else if (estDegrade && !estFacturationImmediate)
                {
                    //en cas de probleme réseau on ne peut pas faire de facture
                    st_err = "facturation immediate";
                    // The invoice requested in degraded mode becomes a delivery note, with a
                    // warning.
                    mess_erreur = "Pas de facturation immédiate en mode dégradé !\nVentepassée en BL.";
                    if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Pas de facturation immédiate en mode dégradé !", "Ventepassée en BL.", false, true); }
                    var (succes1, blNum1) = await Creer_bl(dataService, dialogService, num_cli, num_bl, numPoste, stockAff, stockVenteId, util, blLibre, ref_bon_commande, date);
                    if (!succes1)
                    {
                        dataService.RollbackTransaction();
                        return (false, System.DateTime.Now, -1, -1, -1, -1);
                    }
                    blNum = blNum1;
                    params_sql["v_bl"] = blNum;

                }
                else
                {
                    //facture immediate


                    //creation du bl si un est rentré manuelement
                    if (blLibre && num_bl > 0)
                    {
                        // A typed delivery-note number is created first and linked to the invoice
                        // once the invoice number is known.
                        var (succes1, blNum1) = await Creer_bl(dataService, dialogService, num_cli, num_bl, numPoste, stockAff, stockVenteId, util, blLibre, ref_bon_commande, date);
                        if (!succes1)
                        {
                            dataService.RollbackTransaction();
                            return (false, System.DateTime.Now, -1, -1, -1, -1);
                        }
                        blNum = blNum1;
                        params_sql["v_bl"] = blNum;
                    }

                    // on regarde le dernier id dont fv_date est aujourdhui
                    int codearticle = 100000000;
                    //matrice de bl
                    //prendre le conmpteur de caisse si tout les postes de charge sont mis en correspondances
                    int mat = numAgv * codearticle + 1;
                    // fv_id range: prefix * 100,000,000 + 1 up to the next prefix. Agency 3 gives
                    // ids from 300000001 to 399999999. The range fits an int for prefixes up to
                    // 20.
                    if (estDegrade)
                    {
                        mat = numPoste * codearticle + 1;

                    }
                    // mat and mat1 bound the fv_id search.
                    params_sql["mat"] = mat;
                    params_sql["mat1"] = mat + codearticle;

                    if (debug) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "enregistrer fac_id : " + fac_id.ToString(), false, true); }
                    // A positive fac_id from the caller is reused as the invoice id, so the
                    // insert-or-update below rewrites that invoice instead of adding one.
                    num_doc = fac_id;
                    // The next id is the range's highest used id plus one: 300000041 gives
                    // 300000042, and an empty range starts at 300000001.
                    if (num_doc <= 0)
                    {
                        stsql = "select case when max(fv_id) is null then 0 else max(fv_id) end  from facture_vente where fv_id>=@mat and fv_id<@mat1";
                        int nbErreur = 0;
                        try
                        {
                            IEnumerable<int> tabmax = await dataService.QueryAsync<int>(stsql, params_sql);
                            int numblmax = tabmax.First();
                            if (numblmax == 0)
                            {
                                num_doc = mat;
                            }
                            else
                            {
                                // on rajoute 1 pour l'id du bl
                                num_doc = numblmax + 1;
                            }

                            // The new id goes back to the caller as the last item of the tuple.
                            fac_id = num_doc;

                        }
                        catch (Exception err)
                        {
                            nbErreur = 1;
                            await ClassErreur.AfficheErreur(dialogService, "Erreur", "Norme calcul numero fv_id\n" + err.ToString(), false, true);
                            dataService.RollbackTransaction();
                            return (false, System.DateTime.Now, -1, -1, -1, -1);
                        }
                    }

                    //on ajoute les param pour les facturation directe
                    params_sql.Add("cli", num_cli);
                    // These keys are added with Add, which throws on an existing key. params_sql
                    // is built fresh for each sale, so they are new at this point.
                    params_sql.Add("fv_type", fv_type);
                    //on ajoute le stock dans la rqt facture vente , car multistock_vente pas obligatoire pour faire un stock de vente
                    params_sql.Add("stock", stockVenteId);

                    //on selectionne la derniere signature de la derniere facture
                    stsql = "select fv_signature from facture_vente where  fv_fac_num " +
                        " in (select max(fv_fac_num) from facture_vente where   fv_agence=@agence )";
                    // Signature of the agency's highest-numbered invoice. The new invoice's
                    // signature is chained from it.
                    IEnumerable<string> tab_sign = await dataService.QueryAsync<string>(stsql, params_sql); 
                    string signature = "";
                    if (tab_sign != null)
                    {
                        signature = tab_sign.First();
                    }

                    // fv_ref_bl, fv_escompte and stock are bound on both invoice statements, so
                    // each gets a value or null here.
                    if (facRefBL && num_bl > 0)
                    {
                        params_sql.Add("fv_ref_bl", num_bl);
                    }
                    else
                    {
                        params_sql.Add("fv_ref_bl", null);
                    }
                    // Zero or a negative discount rate is stored as null.
                    if (escompte && tauxEscompte > 0)
                    {
                        params_sql.Add("fv_escompte", tauxEscompte);
                    }
                    else
                    {
                        params_sql.Add("fv_escompte", null);
                    }

                    // A positive caller stock replaces the default sale stock on the invoice.
                    if (stockAff > 0)
                    {
                        params_sql["stock"] = stockAff;
                    }
                    //calcul du numero de facture
                    if (facNum <= 0)
                    {
                        // Free mode reuses the typed delivery-note number as the invoice number.
                        if (factureLibre)
                        {
                            facNum = num_bl;
                        }
                        else
                        {
                            //si caisse on utulise le systeme de date de fermeture pour le calcul de la date
                            if (Parametrage.m_parametrage.Param_caisse != "N")
                            {
                                // With the register option, the invoice year comes from the
                                // register's end day rather than today.
                                facNum = await Calcule_fac_vente_num(fincaisse.Date, numAgv, numPoste, estDegrade, dataService, dialogService);
                            }
                            else
                            {
                                facNum = await Calcule_fac_vente_num(System.DateTime.Today, numAgv, numPoste, estDegrade, dataService, dialogService);
                            }
                            // Calcule_fac_vente_num returns -1 on failure, so any number of 0 or
                            // less is refused here.
                            if (facNum <= 0)
                            {
                                dataService.RollbackTransaction();
                                mess_erreur = "Numero facture = 0 . Enregistrement annulé!";
                                if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Enregistrement annulé!", false, true); }
                                return (false, System.DateTime.Now, -1, -1, -1, -1);
                            }
                        }
                    }
                    // Goes through Ajouterparam because the key may already be in the dictionary.
                    await Ajouterparam(dialogService, params_sql, "fv_fac_num", facNum);


                    // The invoice signature covers the TVA breakdown, total, day, number, agency,
                    // post and company identifiers. It chains from the previous invoice signature,
                    // and an empty result aborts the sale.
                    string st_sign = await ClassFonctions.SignFacture(dialogService, l_taux, totTTC, date.Date, facNum, numAgv, numPoste, BraleZo.Siteweb.Classe.Divers.Societe.Societe_en_cours.Soc_raison_sociale, (int)BraleZo.Siteweb.Classe.Divers.Societe.Societe_en_cours.Soc_cpost, BraleZo.Siteweb.Classe.Divers.Societe.Societe_en_cours.Soc_numero_tva, signature, nomSocetMaj);
                    if (st_sign.Trim() == "")
                    {
                        mess_erreur += "\nSignature facture  non faite ! Opération annulée. ";
                        if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Signature facture  non faite ! Opération annulée.", false, true); }
                        dataService.RollbackTransaction();
                        return (false, System.DateTime.Now, -1, -1, -1, -1);
                    }

                    await Ajouterparam(dialogService, params_sql, "fv_signature", st_sign);
                    // v_fac carries the invoice number onto sale lines, payments, cheques and the
                    // quote update.
                    params_sql["v_fac"] = params_sql["fv_fac_num"];
                    //inserer id dans facture vente
                    ///on met le num facture a la place du bl
                    params_sql["v_bl"] = num_doc;
                    // Insert or update keyed on fv_id, so a reused fac_id overwrites the existing
                    // invoice row.
                    stsql = "if not exists (select fv_id from facture_vente where fv_id=@v_bl) " +
                    "insert into facture_vente " +
                    "( fv_id,fv_date,fv_cli,fv_fac_num,fv_util,fv_date_valid, " +
                    " fv_type,fv_poste,fv_stock,fv_vendeur,fv_ref_bl,fv_escompte,fv_num_imp, " +
                    "fv_signature,fv_agence,fv_1ere_sign) " +
                    "values (@v_bl,@fv_date,@cli,@fv_fac_num,@v_util, @v_date,@fv_type,@v_poste,@stock,@fv_vendeur,@fv_ref_bl, " +
                    "@fv_escompte,0, @fv_signature,@agence,@fv_1ere_sign) " +
                    " else " +
                    " update facture_vente " +
                    " set fv_date=@fv_date,fv_cli=@cli,fv_fac_num=@fv_fac_num, fv_util=@v_util, fv_date_valid=@v_date, fv_poste=@v_poste,fv_stock=@stock,fv_vendeur=@fv_vendeur, fv_ref_bl=@fv_ref_bl,fv_escompte=@fv_escompte " +
                    "  ,fv_num_imp=0,fv_signature=@fv_signature,fv_agence=@agence " +
                    "  ,fv_1ere_sign=@fv_1ere_sign " +
                    "  where fv_id=@v_bl ";


                    // Companies of type "meuble" use a variant. It takes fv_date_valid from the
                    // computed date parameter, updates fv_type too, and leaves fv_ref_bl out of
                    // the insert.
                    if (BraleZo.Siteweb.Classe.Divers.Societe.Societe_en_cours.Soc_type_societe == "meuble")
                    {
                        stsql = "if not exists (select fv_id from facture_vente where fv_id=@v_bl) " +
                      " insert into facture_vente " +
                      " ( fv_id,fv_date,fv_cli,fv_fac_num,fv_util,fv_date_valid, " +
                      " fv_type,fv_poste,fv_stock,fv_vendeur,fv_escompte, fv_num_imp,fv_signature,fv_agence,fv_1ere_sign) " +
                      " values (@v_bl,@fv_date,@cli,@fv_fac_num,@v_util, @fv_date_valid,@fv_type,@v_poste,@stock,@fv_vendeur, " +
                      "@fv_escompte,0,@fv_signature,@agence,@fv_1ere_sign) " +
                      " else " +
                      " update facture_vente " +
                      " set fv_date=@fv_date,fv_cli=@cli, " +
                      " fv_fac_num=@fv_fac_num,fv_util=@v_util, fv_date_valid=@fv_date_valid, " +
                      " fv_type=@fv_type,fv_poste=@v_poste,fv_stock=@stock,fv_vendeur=@fv_vendeur, fv_ref_bl=@fv_ref_bl,fv_escompte=@fv_escompte " +
                      "  ,fv_num_imp=0,fv_signature=@fv_signature,fv_agence=@agence, fv_1ere_sign=@fv_1ere_sign " +
                      "  where fv_id=@v_bl ";

                    }


                    // An empty previous signature marks this invoice as the first signed one.
                    if (signature.Trim().Length == 0)
                    {
                        await Ajouterparam(dialogService, params_sql, "fv_1ere_sign", true);
                    }
                    else
                    {
                        await Ajouterparam(dialogService, params_sql, "fv_1ere_sign", false);
                    }

                    // num_doc is no longer the invoice id after this; later branches reuse the
                    // variable as a counter.
                    num_doc = await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));



                    //insertion des commentaires de ventes
                    if (_tab_comm != null)
                    {
                        stsql = "insert into commentaire_fac " +
                            " (com_fac,com_ligne,com_comm) " +
                            " values (@v_bl,@com_ligne,@com_comm)";
                        await Ajouterparam(dialogService, params_sql, "com_ligne", null);
                        await Ajouterparam(dialogService, params_sql, "com_comm", null);

                        // Numbering starts at 1 and only advances on stored comments.
                        int ligne = 0;
                        foreach (string st_comm in _tab_comm)
                        {
                            if (st_comm != null)
                            {
                                if (st_comm.Trim() != "")
                                {
                                    ligne++;
                                    params_sql["com_ligne"] = ligne;
                                    params_sql["com_comm"] = st_comm;

                                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                }
                            }
                        }

                    }

                    //facture info divers
                    if (info_fac_div != null)
                    {
                        // The extra name and address rows are keyed by invoice number rather than
                        // fv_id.
                        stsql = "insert into fac_info_cli (fic_fac,fic_nom,fic_adr1,fic_adr2) " +
                            " values (@fv_fac_num,@fic_nom,@fic_adr1,@fic_adr2  ) ";
                        await Ajouterparam(dialogService, params_sql, "fic_nom", info_fac_div.nom);
                        await Ajouterparam(dialogService, params_sql, "fic_adr1", info_fac_div.adr1);
                        await Ajouterparam(dialogService, params_sql, "fic_adr2", info_fac_div.adr2);
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                        // Cleared so the address does not carry over to the next invoice.
                        info_fac_div = null;
                    }

                    //credit d'utilisation sinon caisse
                    if (!estFacturationImmediate && Parametrage.m_parametrage.Param_caisse != "N")
                    {
                        // For a credit invoice under the register option, a customer ledger entry
                        // is written. A negative total becomes a credit of the absolute value:
                        // -12.50 gives "C" 12.50.
                        stsql = "insert into ecriture_client ( ec_client,ec_date_ecr,ec_journal,ec_code_ana, " +
                            " ec_libelle,ec_ref,ec_montant,ec_deb_cred, ec_lettrage,ec_date_let,ec_util,ec_date_util, " +
                            " ec_exo_cpt,ec_lt,ec_ag) " +

                            " values (@cli,@ec_date_ecr,@journal,@ec_code_ana, " +
                            " @ec_libelle,@fv_fac_num,@ec_montant,@deb_cred,null, " +
                            " null,@v_util,@v_date,null,null,@ec_ag) ";
                        // The entry is dated on the sale day, without the time.
                        await Ajouterparam(dialogService, params_sql, "ec_date_ecr", date.Date);
                        //on enregistre comme un credit avec montant positif
                        await Ajouterparam(dialogService, params_sql, "journal", "VE");
                        if (agence_journal_vente.Trim().Length > 0)
                        {
                            params_sql["journal"] = agence_journal_vente.Trim();
                        }

                        //ec_ag correspond à un "compteur" d'ecriture par journal et par poste et par jour
                        int ec_ag = await EcritureComptable.Calculer_num_ecriture_Ec_ag(dataService, dialogService);
                        await Ajouterparam(dialogService, params_sql, "ec_ag", ec_ag);

                        // A total of zero is written as a debit of 0.
                        if (totTTC >= 0)
                        {
                            await Ajouterparam(dialogService, params_sql, "deb_cred", "D");
                            await Ajouterparam(dialogService, params_sql, "ec_montant", totTTC);
                        }
                        else
                        {
                            await Ajouterparam(dialogService, params_sql, "deb_cred", "C");
                            await Ajouterparam(dialogService, params_sql, "ec_montant", -totTTC);
                        }
                        await Ajouterparam(dialogService, params_sql, "ec_code_ana", null);
                        // The label is "FAC " followed by the divers text, or by the customer name
                        // when divers is blank, and is cut to 30 characters.
                        string st_faclib = "FAC " + _divers;
                        if (_divers.Trim().Length == 0 && cli_nom.Trim().Length > 0)
                        {
                            st_faclib = "FAC " + cli_nom.Trim();
                        }
                        // 30 characters is the label length kept on every label written in this
                        // method.
                        if (st_faclib.Length > 30) { st_faclib = st_faclib.Substring(0, 30); }
                        await Ajouterparam(dialogService, params_sql, "ec_libelle", st_faclib);
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    }

                    params_sql["v_bl"] = null; //pour ne rentrer qu'une facture et pas une facture et un bl avec le meme numero
                    //insertion dans bl vente

                    if (blLibre && num_bl > 0)
                    {
                        // The typed delivery note created earlier gets the invoice number.
                        params_sql["v_bl"] = num_bl;
                        stsql = "update bon_liv_vente set blv_fac=@fv_fac_num where blv_id=@v_bl";
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    }

                }


            }


            // The quote takes the current v_bl and v_fac. A delivery note sets only the BL, an
            // immediate invoice sets the invoice (and the BL only for a typed note), and a cash
            // sale leaves both null.
            if (_devis_id > 0)
            {
                st_err = "maj devis";
                // dev_id is bound through Ajouterparam because the key is not in the initial
                // dictionary.
                stsql = "update devis set dev_bl=@v_bl,dev_fac=@v_fac where dev_id=@dev_id";
                await Ajouterparam(dialogService, params_sql, "dev_id", _devis_id);
                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
            }

            st_err = "ticket calcul num";

            //recuperation numticket
            var (ticketNum1, premSign, signatureTicket1) = await ClassFonctions.NumeroTicket(dataService, dialogService, numPoste, nomSocetMaj);
            // A negative ticket number from the counter cancels the sale before the ticket is
            // written.
            ticketNum = ticketNum1;
            // Sign checks follow each counter read, because a later signature needs a valid
            // number.
            if (ticketNum < 0)
            {
                dataService.RollbackTransaction();
                mess_erreur = "Erreur dans le calcul du numéro de ticket. \nVeuillez essayer a nouveau, si le problème persiste veuillez prévenir BRALEZO";
                if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Erreur dans le calcul du numéro de ticket. \nVeuillez essayer a nouveau, si le problème persiste veuillez prévenir BRALEZO", false, true); }
                return (false, System.DateTime.Now, -1, -1, -1, -1);
            }

            //creation ticket 
            string typeOp = "";
            string typeDoc = "";

            // The ticket signature covers the TVA breakdown, total, timestamp and number. It
            // chains from the previous ticket's signature, returned with the number.
            string signatureTicket = await ClassFonctions.SignTicket(dialogService, l_taux, totTTC, date, ticketNum, typeOp, signatureTicket1, numPoste, nomSocetMaj);

            // An empty signature cancels the sale; the rollback also covers the invoice rows.
            if (signatureTicket.Trim() == "")
            {
                dataService.RollbackTransaction();
                mess_erreur += "\nSignature Ticket non faite ! Opération annulée. ";
                if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Signature ticket non faite ! Opération annulée.", false, true); }
                return (false, System.DateTime.Now, -1, -1, -1, -1);
            }

            //on met dans dans param_sql;
            await Ajouterparam(dialogService, params_sql, "ticket", ticketNum);
            await Ajouterparam(dialogService, params_sql, "t_nb_client", 1);
            await Ajouterparam(dialogService, params_sql, "t_type_operation", typeOp);
            await Ajouterparam(dialogService, params_sql, "t_type_doc", typeDoc);
            await Ajouterparam(dialogService, params_sql, "t_nb_lignes", nbLignes);
            await Ajouterparam(dialogService, params_sql, "t_signature", signatureTicket);
            await Ajouterparam(dialogService, params_sql, "t_1ere_sign", premSign);
            // The ticket row stores 0 instead of null for "no sub-register". The step after the
            // ticket rows puts null back for the later rows.
            if (params_sql["v_sous_caisse"] == null)
            {
                params_sql["v_sous_caisse"] = 0;
            }

            st_err = "insertion ticket";
            stsql = "insert into ticket  (t_numero,t_nb_imp,t_code_vendeur" +
              ",t_code_operateur,t_code_caisse,t_agence,t_nb_client,t_horodatage" +
              ",t_type_operation,t_type_doc,t_nb_lignes,t_signature,t_1ere_sign" +
              ",t_caisse,t_sous_caisse) " +
              " values (@ticket,0,@fv_vendeur,@v_util,@v_poste,@agence,@t_nb_client" +
              ",@v_date,@t_type_operation,@t_type_doc,@t_nb_lignes" +
              ",@t_signature,@t_1ere_sign" +
              ",@v_caisse,@v_sous_caisse )";

            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

            // A cancellation comment row is written when either the cancelled ticket number or the
            // comment is given. A number of 0 or less is stored as null.
            if ((comTicketAnnule.Trim().Length > 0 || ticketNumAnulle > 0))
            {
                stsql = "insert into commentaire_ticket " +
                    " (ct_numero,ct_numero_annul,ct_commentaire) " +
                    " values (@ticket,@tannul,@comannul) ";
                // Only a positive cancelled-ticket number is stored.
                if (ticketNumAnulle <= 0)
                {
                    await Ajouterparam(dialogService, params_sql, "tannul", null);
                }
                else
                {
                    await Ajouterparam(dialogService, params_sql, "tannul", Convert.ToInt64(ticketNumAnulle));
                }
                await Ajouterparam(dialogService, params_sql, "comannul", comTicketAnnule);
                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
            }




            // Back to null for sale lines, payments and the remaining rows.
            if (params_sql["v_sous_caisse"].ToString() == "0")
            {
                params_sql["v_sous_caisse"] = null;
            }




            //total_encaissement
            await Ajouterparam(dialogService, params_sql, "te_num_ligne", null);
            // Breakdown rows per TVA code follow the sorted order and are numbered from 1.
            await Ajouterparam(dialogService, params_sql, "te_total_ht", null);
            await Ajouterparam(dialogService, params_sql, "te_code_tva", null);
            await Ajouterparam(dialogService, params_sql, "te_taux_tva", null);
            await Ajouterparam(dialogService, params_sql, "te_montant_tva", null);
            await Ajouterparam(dialogService, params_sql, "te_total_ttc", null);
            int nbl = 0;
            // Each group gives one total_encaissement row; the TVA amount is TTC minus HT. A group
            // with HT 15 and TTC 18 stores 3.
            foreach (ClassFonctions.MontantTtcTaux tx in l_taux)
            {
                nbl++;
                params_sql["te_num_ligne"] = nbl;
                params_sql["te_total_ht"] = tx.HT;
                params_sql["te_code_tva"] = tx.CodeTaux;
                params_sql["te_taux_tva"] = tx.Taux;
                // Derived rather than carried, so HT + TVA always equals the stored TTC.
                params_sql["te_montant_tva"] = tx.TTC - tx.HT;
                params_sql["te_total_ttc"] = tx.TTC;
                st_err = "insertion total encaissement";
                stsql = " insert into total_encaissement " +
                    " (te_numero,te_num_ligne,te_total_ht,te_code_tva,te_taux_tva,te_montant_tva,te_total_ttc) " +
                      "  values (@ticket,@te_num_ligne,@te_total_ht,@te_code_tva,@te_taux_tva,@te_montant_tva,@te_total_ttc) ";
                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

            }
            // One summary row per ticket with the HT and TTC totals over lines with art_id above
            // 0.
            stsql = " insert into montant_total_encaissement " +
                " (mte_numero,mte_total_ht,mte_total_ttc) " +
                " values " +
                " (@ticket,@mte_total_ht,@mte_total_ttc)";
            await Ajouterparam(dialogService, params_sql, "mte_total_ht", totHT);
            await Ajouterparam(dialogService, params_sql, "mte_total_ttc", totTTC);
            st_err = "montant total encaissement";
            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

            //ardp vente
            st_err = "ardp";
            // vente_ardp row for lines with a positive _num_ardp, bound to the current article,
            // quantity and line link.
            string st_ardp = "insert into vente_ardp (va_art,va_date,va_caisse,va_qte,va_poste,va_num) " +
                    " values (@v_art,@v_date,@v_caisse,@v_qte,@v_poste,@va_num)";

            //infos conso
            string st_conso = "insert into info_conso(ic_num_veh,ic_date,ic_km,ic_litrage,ic_art) " +
                " values (@ic_num_veh,@v_date,@ic_km,@v_qte,@v_art) ";
            // Vehicle and mileage are bound once and reused for every consumption row of the sale.
            await Ajouterparam(dialogService, params_sql, "ic_num_veh", veh_id);
            await Ajouterparam(dialogService, params_sql, "ic_km", km);

            // Date-limit rows take the sequence id, article and quantity of the sale row written
            // last.
            string st_v_date_limite = " insert into vente_date_limite (vdl_id_seq,vdl_art,vdl_qte,vdl_date) " +
                " values (@v_id_seq,@v_art,@v_qte,@vdl_date)";


            // Sale-line insert. stsql is switched to side statements (consumption, ardp, deletion)
            // and set back to this template at each line and after most side inserts.
            string st_vente = "insert into vente (v_caisse,v_sous_caisse,v_date, " +
                " v_art,v_ref,v_libelle,v_famille,v_qte,v_pruht,v_ht,v_tva, " +
                " v_ctva,v_modp,v_bl,v_fac,v_util,v_remise,v_poste,v_imput,v_divers " +
                "                        ,v_id_seq,v_signature,v_origine_donnees,v_ticket,v_agence) " +
                " Values(@v_caisse, @v_sous_caisse,@v_date,@v_art,@v_ref, " +
                " @v_libelle,@v_famille,@v_qte,@v_pruht,@v_ht,@v_tva,@v_ctva , " +
                " @v_modp,@v_bl,@v_fac,@v_util,@v_remise,@v_poste,@v_imput,@v_divers " +
                "                        ,@v_id_seq,@v_signature,@v_origine_donnees,@ticket,@agence) ";
            // stsql starts on the sale-line template.
            stsql = st_vente;
            // The sale-level divers text is capped at 30 characters, matching the line labels.
            if (_divers.Length > 30) { _divers = _divers.Substring(0, 30); }
            await Ajouterparam(dialogService, params_sql, "v_divers", _divers);

            //pour multistock vente
            await Ajouterparam(dialogService, params_sql, "va_num", null);
            await Ajouterparam(dialogService, params_sql, "vsf_stock", null);
            await Ajouterparam(dialogService, params_sql, "vsf_code_liv", null);
            await Ajouterparam(dialogService, params_sql, "vsf_livre", null);
            await Ajouterparam(dialogService, params_sql, "vsf_traite", null);
            await Ajouterparam(dialogService, params_sql, "vsf_fac", null);
            await Ajouterparam(dialogService, params_sql, "sm_agence", numAgence);






            // v_id_seq stays null until a line is written; its last value is stored in the post's
            // compteur at the end.
            await Ajouterparam(dialogService, params_sql, "v_id_seq", null);
            await Ajouterparam(dialogService, params_sql, "v_signature", null);
            // Origin tag stored on every sale line.
            await Ajouterparam(dialogService, params_sql, "v_origine_donnees", origine_donnees);

            //recuperation

            var (idSeqVente1, signatureVente1) = await ClassFonctions.DernierIdSeqVente(dataService, dialogService, numPoste, nomSocetMaj);
            // Last sale sequence id of the post. Each written row adds 1 before signing, so the
            // ids of one sale are consecutive: from 500, three rows take 501, 502 and 503.
            long idSeqVente = idSeqVente1;
            string signatureVente = signatureVente1;
            decimal ttc = 0;
            // Lines with art_id 0 or less are not written as sale rows, though they may have been
            // counted in the precheck.
            foreach (Class_ligne_vente lig in tab_lignes)
            {
                if (lig != null)
                {
                    if (lig.art_id > 0)
                    {

                        // Describes the line for the error dialog if anything in it throws.
                        st_err = "ligne vente id art=" + lig.art_id.ToString() + " lib=" + lig.lib + " ligne " + lig.ligne.ToString() + " qte" + lig.qte.ToString() + " mt ht=" + lig.ht.ToString() + " tva=" + lig.tva.ToString()+ " type = " + lig.art_type;
                        string stsave = stsql;
                        stsql = stsave;

                        // A line passes when typed "A" or when its _num_ardp is negative or 80 and
                        // above. Other lines are detail lines written by the "m" branch of the
                        // menu line whose line number equals their _num_ardp.
                        if (lig.art_type.Trim() == "A" || lig._num_ardp < 0 || lig._num_ardp >= 80)
                        {

                            // Seller tracking writes one vente_vendeur row per passed line, only
                            // when _tout_art is also set.
                            if (_vente_vendeur)
                            {
                                if (vendeur == 0)
                                {
                                    mess_erreur = "Probleme vendeur = 0.  Veuillez prévenir votre fournisseur";
                                    if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Probleme vendeur = 0.  Veuillez prévenir votre fournisseur", false, true); }
                                }
                                // The vv_ keys are added through Ajouterparam and are rebound on
                                // every line.
                                if (_tout_art)
                                {
                                    stsql = " insert into vente_vendeur (vv_art,vv_vendeur,vv_date,vv_transf,vv_qte,vv_caisse) " +
                                        " values (@vv_art,@vv_vendeur,@v_date,null,@vv_qte,@v_caisse)";
                                    await Ajouterparam(dialogService, params_sql, "vv_art", lig.art_id);
                                    await Ajouterparam(dialogService, params_sql, "vv_vendeur", vendeur);
                                    await Ajouterparam(dialogService, params_sql, "vv_qte", lig.qte);
                                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                }
                            }
                            //faire un split des ventes pour les articles
                            // si les articles sont des menus ou des palettes alors
                            // il faut traiter chaque article et faire un encaissement different par article
                            stsql = st_vente;
                            // A line's own divers text wins over the sale-level one; both are
                            // capped at 30 characters.
                            if (lig.divers.Trim() != "")
                            {
                                if (lig.divers.Length > 30) { lig.divers = lig.divers.Substring(0, 30); }
                                params_sql["v_divers"] = lig.divers;
                            }
                            else
                            {
                                if (_divers.Length > 30) { _divers = _divers.Substring(0, 30); }
                                params_sql["v_divers"] = _divers;
                            }
                            // on traite les palettes et menus comme des palettes
                            if (lig.art_type == "M" || lig.art_type == "P")
                            {
                                //alors selection des articles dans l'élément de lot ,découpage
                                if (Parametrage.m_parametrage.Param_caisse == "N")
                                {
                                    // Lot lines ("M" or "P") need the register option; without it
                                    // the whole sale is cancelled.
                                    dataService.RollbackTransaction();
                                    mess_erreur = "traitement des lots impossible pour le moment sans option caisse !";
                                    if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "traitement des lots impossible pour le moment sans option caisse !", false, true); }
                                    return (false, System.DateTime.Now, -1, -1, -1, -1);
                                }
                                //recuperer le prix de l'article du lot et rempalcer dans l'encaiss du lot
                                params_sql["v_art"] = lig.art_id;
                                // A reference id of 0 or less is stored as null.
                                if (lig.ref_id <= 0)
                                {
                                    params_sql["v_ref"] = null;
                                }
                                else
                                {
                                    params_sql["v_ref"] = lig.ref_id;
                                }
                                // The lot's own row records the quantity with zero amounts; its
                                // elements carry the money.
                                params_sql["v_libelle"] = lig.lib.Substring(0, Math.Min(lig.lib.Length, 30));
                                params_sql["v_famille"] = lig.famille;
                                params_sql["v_qte"] = lig.qte;
                                // Zero amounts keep the lot row from counting twice alongside its
                                // element rows.
                                params_sql["v_pruht"] = 0;
                                params_sql["v_ht"] = 0;
                                params_sql["v_tva"] = 0;
                                params_sql["v_ctva"] = lig.ctva;
                                // Payment mode for this row, by the same rule as the sale-level
                                // mode.
                                if (tab_regl != null && tab_regl.Count > 0)
                                {
                                    if ((num_cli > 0 && !utiliseReglement) || (num_cli > 0 && !estFacturationImmediate))
                                    {
                                        await Ajouterparam(dialogService, params_sql, "v_modp", null);
                                    }
                                    else
                                    {
                                        await Ajouterparam(dialogService, params_sql, "v_modp", tab_regl[0].mode);
                                    }
                                }
                                // No discount on the lot row itself; the element rows carry one.
                                params_sql["v_remise"] = 0;
                                //on met le poste de charge du premier article pour ne pas perturber les stocks de ventes et postat de charge et
                                //on regarde le stock a débiter sous caisse , au niveau du bl ou de la facture


                                if (lig.imput > 0)
                                {
                                    //poste charge facture
                                    params_sql["v_imput"] = lig.imput;
                                    //si tva sur totalité de la facture c,a dvient la TVA en cours
                                    //on annule le code tva de la ligne 
                                    if (lig.imput >= 60000000 && lig.imput < 70000000)
                                    {
                                        // With an imput between 60,000,000 and 69,999,999 the
                                        // row's TVA is zeroed. It is kept when the family's charge
                                        // post lies between 45,500,000 and 45,599,999.
                                        params_sql["v_tva"] = 0;
                                        // est ce dans charges sur achats 455 ?
                                        int postecharge = Stocks.Articles.Famille.Liste_familles_static.Where(x => x.Fam_id == lig.famille).First().Fam_poste_charge.Value;
                                        // Fam_poste_charge.Value throws when the family has no
                                        // charge post, which rolls the sale back through the outer
                                        // catch.
                                        if (postecharge >= 45500000 && postecharge < 45600000)
                                            params_sql["v_tva"] = lig.tva;
                                    }
                                }
                                else
                                {
                                    params_sql["v_imput"] = null;
                                }
                                //insertioin de la ligne de précision de lot
                                idSeqVente++;

                                //signature
                                signatureVente = await ClassFonctions.SignVente(dialogService, 0, date, ticketNum, idSeqVente, signatureVente, numPoste, nomSocetMaj);
                                // The lot row is signed with amount 0, since it carries no money.
                                if (signatureVente.Trim() == "")
                                {
                                    dataService.RollbackTransaction();
                                    mess_erreur += "\nSignature Vente non faite ! Opération annulée. ";
                                    if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Signature vente non faite ! Opération annulée.", false, true); }
                                    return (false, System.DateTime.Now, -1, -1, -1, -1);
                                }

                                // The row's sequence id and signature are bound just before the
                                // insert so they match the signed values.
                                params_sql["v_id_seq"] = idSeqVente;
                                params_sql["v_signature"] = signatureVente;
                                // stsql holds the sale-line template here, set at the start of the
                                // line.
                                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

                                // "P" lot: each element line carries its share of the lot's ht
                                // and tva, by list price; the last one takes the rounding rest.
                                // v_remise is that element's list price minus that amount.
                                if (lig.art_type == "P")
                                {
                                    /// on utilise les elements du lot
                                    ttc = ttc + lig.ht + lig.tva;
                                    // ht et tva ne nous interessent plus , il faut regarder dans lemelement de lot la quantité de chaque article
# region element de lot
                                    decimal total = lig.ht + lig.tva;
                                    // Sum over the lot's elements of quantity times element TTC
                                    // price, used to split the lot's amounts. A null element price
                                    // throws.
                                    decimal qteel = 0;

                                    //recuperation du montant HT pour connaitre le rapport
                                    foreach (Elem_lot el in Elem_lot.List_elem_lot_static.Where(x => x.El_lot == lig.art_id))
                                    {
                                        // Two lots with elements priced 3.00 and 1.00 give 2*3 +
                                        // 2*1 = 8.
                                        qteel = qteel + ((lig.qte) * el.El_prix_ttc.Value) ; 
                                    }

                                    //on regarde le rapport
                                    decimal rapport = 1;
                                    // Ratio of the lot total to its list value; this branch splits
                                    // by the element shares below.
                                    if (qteel != 0) rapport = total /qteel;



                                    //recuperation dans element de lot
                                    decimal resteHtLot = lig.ht;
                                    // The remaining HT and TVA go in full to the last element, so
                                    // the element rows add up exactly to the lot's amounts.
                                    decimal resteTvaLot = lig.tva;
                                    // Counts the elements so the last one can be recognised.
                                    int nbElLot = Elem_lot.List_elem_lot_static.Where(x => x.El_lot == lig.art_id).Count();
                                    int iElLot = 0;
                                    foreach (Elem_lot el in Elem_lot.List_elem_lot_static.Where(x => x.El_lot == lig.art_id))
                                    {
                                        // The element's article must be in the cached list, or
                                        // First() throws.
                                        Article artlot = Article.Liste_articles_static.Where(x => x.Art_id == el.El_art).First();
                                        params_sql["v_art"] = el.El_art;
                                        //on regarde si on utilise le libelle lot ou si on utilise le libelle dans article
                                        string stLib = artlot.Libelle_complet;
                                        // Label is the article's full label, cut to 60 or 30
                                        // characters.
                                        if (longLib)
                                        {
                                            params_sql["v_libelle"] = stLib.Substring(0, Math.Min(60, stLib.Length));
                                        }
                                        else
                                        {
                                            params_sql["v_libelle"] = stLib.Substring(0, Math.Min(30, stLib.Length));
                                        }
                                        params_sql["v_famille"] = el.El_famille;
                                        // Quantity and cost scale with the lot quantity: 2 lots of
                                        // an element with quantity 3 give 6.
                                        params_sql["v_qte"] = (lig.qte) * el.El_qte;
                                        // Cost is the article's unit cost times the same quantity.
                                        params_sql["v_pruht"] = (artlot.Art_pruht * lig.qte) * el.El_qte;
                                        //on ne prend pas en compte le prix de l'article en cours


                                        iElLot++;
                                        // Element share is its list value over the lot total. With
                                        // the 8 above, the element at 3.00 takes 0.75 and the one
                                        // at 1.00 takes 0.25. With a zero total, shares are equal.
                                        decimal partLot = qteel != 0 ? (lig.qte * el.El_prix_ttc.Value) / qteel : 1m / nbElLot;
                                        // Lot HT 6.67 and TVA 1.33 at 0.75 give 5.00 and 1.00
                                        // after away-from-zero rounding. The last element takes
                                        // the rest, 1.67 and 0.33, so the totals stay at 8.00.
                                        decimal ht1 = iElLot == nbElLot ? resteHtLot : Math.Round(lig.ht * partLot, 2, MidpointRounding.AwayFromZero);
                                        decimal tv = iElLot == nbElLot ? resteTvaLot : Math.Round(lig.tva * partLot, 2, MidpointRounding.AwayFromZero);
                                        resteHtLot -= ht1;
                                        resteTvaLot -= tv;
                                        params_sql["v_ht"] = ht1;
                                        params_sql["v_tva"] = tv;
                                        // Element amounts feed the total that is checked against
                                        // the payments.
                                        MontantVenteVerif += ht1 + tv ;
                                        // The discount is the element's list price at quantity
                                        // minus what it was charged. Quantity 2 at 3.50, charged
                                        // 6.00, gives 1.00.
                                        params_sql["v_remise"] = lig.qte * el.El_qte * artlot.Art_puvttc - ht1 - tv;
                                        // TVA code is the article's own, not the lot's.
                                        params_sql["v_ctva"] = artlot.Art_tva;
                                        //on met le poste de charge de l'article en cours et non pas celui du lot pour plus de precision dans le plan comptable
                                        params_sql["v_imput"] = lig.imput;

                                        //palettes voir comment faire meme stock
                                        params_sql["v_ref"] = null;

                                        //si on est en mode compte société alors on met poste des charges de la faamille de l'article malgré le reste
                                        if (_compte_soc > 0)
                                        {
                                            // On a company account, the element is posted to its
                                            // family's charge post and recorded under the company
                                            // account id with no discount.
                                            params_sql["v_imput"] = Stocks.Articles.Famille.Liste_familles_static.Where(x => x.Fam_id == Convert.ToInt32(params_sql["v_famille"])).First().Fam_poste_charge;
                                            //on met la famille de compte soc pour end enregistrement
                                            params_sql["v_famille"] = _compte_soc;
                                            //on met les montant a zero sinon les comptes des lots ne seront pas eidcités
                                            params_sql["v_remise"] = 0;

                                        }
                                        //insertioin de la ligne de précision de lot
                                        idSeqVente++;

                                        //signature
                                        signatureVente = await ClassFonctions.SignVente(dialogService, ht1 + tv, date, ticketNum, idSeqVente, signatureVente, numPoste, nomSocetMaj);
                                        if (signatureVente.Trim() == "")
                                        {
                                            dataService.RollbackTransaction();
                                            mess_erreur += "\nSignature Vente non faite ! Opération annulée. ";
                                            if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Signature vente non faite ! Opération annulée.", false, true); }
                                            return (false, System.DateTime.Now, -1, -1, -1, -1);
                                        }

                                        params_sql["v_id_seq"] = idSeqVente;

                                        params_sql["v_signature"] = signatureVente;
                                        // One row per lot element, signed with its own amount and
                                        // chained from the previous row.
                                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));


                                        //suppression d'article ardp sur va_num
                                        if ((comTicketAnnule.Trim().Length > 0 || ticketNumAnulle > 0))
                                        {
                                            // On a cancellation, the matching vente_ardp row for
                                            // the article, timestamp and register is deleted.
                                            stsql = st_del_ardp;
                                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                        }
                                        //consommations avec ca marche ?
                                        if (veh_id > 0)
                                        {
                                            // Consumption row per element when a vehicle is given,
                                            // with the element quantity as the litrage.
                                            stsql = st_conso;
                                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                            stsql = st_vente;
                                        }
                                        // stsql is set back to the sale template after the ardp
                                        // insert.
                                        if (lig._num_ardp > 0)
                                        {
                                            stsql = st_ardp;
                                            params_sql["va_num"] = lig._num_ardp;

                                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                            stsql = st_vente;

                                        }

                                    }
                                    #endregion




                                }
                                else
                                {
                                    // c'est un menu pas d'encaissement pour les menus on utilise les menus ils viennent du colatge on fait comme ssi les lignes ventes etaient différentes au début
                                    ttc = ttc + lig.ht + lig.tva;
                                    // ht et tva ne nous interessent plus , il faut regarder dans lemelement de lot la quantité de chaque article
                                    decimal total1 = lig.ht + lig.tva;
                                    // "M" lots split the lot's TTC in proportion to each element's
                                    // list value, then derive HT from each article's rate.
                                    decimal qteel1 = 0;
                                    // num_doc counts the elements written so far, to spot the last
                                    // one.
                                    num_doc = 0;
                                    //recuperation du montant HT pour connaitre le rapport
                                    foreach (Elem_lot el in Elem_lot.List_elem_lot_static.Where(x => x.El_lot == lig.art_id))
                                    {
                                        // Same list value as for "P": lot quantity times element
                                        // TTC price, summed.
                                        qteel1 = qteel1 + ((lig.qte) * el.El_prix_ttc.Value);

                                    }
                                    //on regarde le rapport
                                    decimal rapport = 1;
                                    // Lot total 9.00 against a list value of 10.00 gives a ratio
                                    // of 0.9.
                                    if (qteel1 != 0) rapport = total1 / qteel1;
                                    // reste tracks what is left of the lot total; the last element
                                    // absorbs it.
                                    decimal reste = total1;
                                    //recuperation dans element de lot
                                    num_doc = 0;
                                    // Elements are read again from the cached list in the same
                                    // order as the sum above.
                                    foreach (Elem_lot el in Elem_lot.List_elem_lot_static.Where(x => x.El_lot == lig.art_id))
                                    {

                                        // The element article supplies label, cost, list price and
                                        // TVA code.
                                        Article artlot = Article.Liste_articles_static.Where(x => x.Art_id == el.El_art).First();
                                        params_sql["v_art"] = el.El_art;
                                        //on regarde si on utilise le libelle lot ou si on utilise le libelle dans article
                                        string stLib = artlot.Libelle_complet;

                                        params_sql["v_libelle"] = stLib.Substring(0, Math.Min(30, stLib.Length));
                                        params_sql["v_famille"] = el.El_famille;
                                        // Element quantity scales with the lot quantity.
                                        params_sql["v_qte"] = (lig.qte) * el.El_qte;
                                        params_sql["v_pruht"] = (artlot.Art_pruht * lig.qte) * el.El_qte;
                                        //on ne prend pas en compte le prix de l'article en cours
                                        //recupérer le tva de l'article dans l'element de lot et calculer le prix ht
                                        // le tva de l'element de lot prime sur le tva de l'element en lui même
                                        Tva tvas = Tva.Liste_tva_static.Where(x => x.Tva_id == artlot.Art_tva).First();
                                        // A TVA label containing "NP" is treated as a 0 rate when
                                        // deriving HT.
                                        decimal tva_taux_el = tvas.Tva_libelle.ToUpper().Contains("NP") ? 0 : tvas.Tva_taux;
                                        // HT = quantity * round(ratio * price / (1 + rate/100),
                                        // 2). Element 6.00 at ratio 0.9 and 10% gives 5.40 / 1.1 =
                                        // 4.909, so HT 4.91.
                                        decimal ht1 = (lig.qte) * Math.Round((rapport * ((decimal)el.El_prix_ttc)) / (1 + tva_taux_el / 100), 2, MidpointRounding.AwayFromZero);
                                        // TVA is the rounded scaled TTC minus the HT: 5.40 - 4.91
                                        // = 0.49. An element at 4.00 and 20% gives 3.60, split
                                        // into 3.00 and 0.60.
                                        decimal tv = Math.Round(((rapport * lig.qte) * ((decimal)el.El_prix_ttc)), 2, MidpointRounding.AwayFromZero) - ht1;

                                        //recuperation du reste pour eviter les centime oublié notamment pour les palettes et menus
                                        //calcul du ht qui doit etre calculé en fonction du ht et de la tva
                                        num_doc++;
                                        // 9.00 - 5.40 - 3.60 leaves 0, so no correction is needed.
                                        reste = reste - (ht1 + tv);
                                        // On the last element, any leftover cent from rounding
                                        // goes into its HT, keeping the rows equal to the lot
                                        // total.
                                        if (num_doc == Elem_lot.List_elem_lot_static.Where(x => x.El_lot == lig.art_id).Count() && reste != 0)
                                        {
                                            // Only HT absorbs the leftover; the TVA figure stays
                                            // as computed.
                                            ht1 = ht1 + reste;
                                        }
                                        params_sql["v_ht"] = ht1;
                                        params_sql["v_tva"] = tv;
                                        // Feeds the cash total checked against the payments.
                                        MontantVenteVerif += ht1 + tv ;
                                        // Discount is list price at quantity minus charged HT and
                                        // TVA.
                                        params_sql["v_remise"] = lig.qte * el.El_qte * artlot.Art_puvttc - ht1 - tv;
                                        params_sql["v_ctva"] = artlot.Art_tva;
                                        if (tab_regl != null && tab_regl.Count > 0)
                                        {
                                            if ((num_cli > 0 && !utiliseReglement) || (num_cli > 0 && !estFacturationImmediate))
                                            {
                                                await Ajouterparam(dialogService, params_sql, "v_modp", null);
                                            }
                                            else
                                            {
                                                await Ajouterparam(dialogService, params_sql, "v_modp", tab_regl[0].mode);
                                            }
                                        }
                                        //on met le poste de charge de l'article en cours et non pas celui du lot pour plus de precision dans le plan comptable
                                        params_sql["v_imput"] = lig.imput;

                                        //palettes voir comment faire meme stock
                                        params_sql["v_ref"] = null;

                                        //si on est en mode compte société alors on met poste des charges de la faamille de l'article malgré le reste
                                        if (_compte_soc > 0)
                                        {
                                            params_sql["v_imput"] = Stocks.Articles.Famille.Liste_familles_static.Where(x => x.Fam_id == Convert.ToInt32(params_sql["v_famille"])).First().Fam_poste_charge;
                                            //on met la famille de compte soc pour end enregistrement
                                            params_sql["v_famille"] = _compte_soc;
                                            //on met les montant a zero sinon les comptes des lots ne seront pas eidcités
                                            params_sql["v_remise"] = 0;

                                        }
                                        //insertioin de la ligne de précision de lot
                                        idSeqVente++;

                                        //signature
                                        signatureVente = await ClassFonctions.SignVente(dialogService, ht1 + tv, date, ticketNum, idSeqVente, signatureVente, numPoste, nomSocetMaj);
                                        if (signatureVente.Trim() == "")
                                        {
                                            dataService.RollbackTransaction();
                                            mess_erreur += "\nSignature Vente non faite ! Opération annulée. ";
                                            if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Signature vente non faite ! Opération annulée.", false, true); }
                                            return (false, System.DateTime.Now, -1, -1, -1, -1);
                                        }

                                        params_sql["v_id_seq"] = idSeqVente;
                                        params_sql["v_signature"] = signatureVente;

                                        // Same insert template as the other sale rows; stsql may
                                        // have been switched by a side step of the previous
                                        // element.
                                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));



                                        //suppression d'article ardp sur va_num
                                        if ((comTicketAnnule.Trim().Length > 0 || ticketNumAnulle > 0))
                                        {
                                            // Cancellation cleanup for the element's article.
                                            stsql = st_del_ardp;
                                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                        }
                                        //consommations avec ca marche ?
                                        if (veh_id > 0)
                                        {
                                            stsql = st_conso;
                                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                            stsql = st_vente;
                                        }
                                        if (lig._num_ardp > 0)
                                        {
                                            stsql = st_ardp;
                                            params_sql["va_num"] = lig._num_ardp;

                                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                            stsql = st_vente;

                                        }



                                    }
                                }
                            }
                            else
                            {
                                // Menu line "m": its detail lines are elsewhere in the list,
                                // linked by _num_ardp equal to this line's number. They are
                                // written here with amounts rescaled to the menu total, and the
                                // menu line itself then gets zero amounts.
                                if (lig.art_type == "m")
                                {
                                    /// on utilise les élements de lot pour pouvoir isoler chaque article du menu et l'ajouter a au stock a la restauration ou autre destination differente du stock commercial ou il est possible d'encaiser les palettes en tant que telle
                                    /// sans se soucier des articles la composant
                                    //ce n'est pas un palette
                                    if (vente_caisse == false)
                                    {
                                        // Menus need the register option (vente_caisse), set only
                                        // when the register check ran.
                                        dataService.RollbackTransaction();
                                        mess_erreur = "traitement des menu impossible pour le moment sans option caisse !";
                                        if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "traitement des menu impossible pour le moment sans option caisse !", false, true); }
                                        return (false, System.DateTime.Now, -1, -1, -1, -1);
                                    }
                                    if (_compte_soc > 0)
                                    {
                                        // Menus are refused on a company account, and the whole
                                        // sale is cancelled.
                                        dataService.RollbackTransaction();
                                        mess_erreur = "Vous ne pouvez pas enregistrer de menu en compte société !\nEnregistrement annulé";
                                        if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Vous ne pouvez pas enregistrer de menu en compte société !\nEnregistrement annulé", false, true); }
                                        return (false, System.DateTime.Now, -1, -1, -1, -1);

                                    }

                                    // total starts with the menu line's own TTC, and the details'
                                    // own TTC is added below.
                                    decimal total = 0;
                                    //recuperation du montant HT pour connaitre le rapport

                                    total = lig.ht + lig.tva;
                                    // reste1 sums the details' list values (quantity * unit TTC
                                    // price) and is the divisor of the ratio.
                                    decimal reste1 = 0;
                                    // The menu's line number is the link value its detail lines
                                    // carry in _num_ardp.
                                    num_doc = lig.ligne;
                                    // Line number of the last detail; it receives the rounding
                                    // rest.
                                    int ligne_fin = 0;
                                    foreach (Class_ligne_vente det_lignes in tab_lignes)
                                    {
                                        if (det_lignes != null)
                                        {
                                            if (det_lignes.art_id > 0)
                                            {
                                                string stsaveMenu = stsql;
                                                stsql = stsaveMenu;

                                                // Detail lines are those that are not "A" or "m" and
                                                // point to this menu.
                                                if (det_lignes.art_type != "A" && det_lignes.art_type != "m" && det_lignes._num_ardp == num_doc)
                                                {
                                                    ligne_fin = det_lignes.ligne;
                                                    // Menu 12.00 with details at 8.00 and 4.00 at
                                                    // quantity 1 gives reste1 12.00.
                                                    reste1 = reste1 + (det_lignes.qte * det_lignes.art_puvttc);
                                                    total = total + det_lignes.tva + det_lignes.ht;

                                                }
                                            }
                                        }
                                    }

                                    //on regarde le rapport
                                    decimal rapport = 1;
                                    // A ratio of total over list value scales each detail. With
                                    // total 12.00 and list value 12.00 it stays 1.
                                    if (reste1 != 0) rapport = total / reste1;

                                    // tva_fin starts at the menu total and drops by each detail's
                                    // amount; the last detail takes what remains.
                                    decimal tva_fin = total;
                                    //boucle sur les lignes menus pour avoir le bon ramages
                                    foreach (Class_ligne_vente det_lignes in tab_lignes)
                                    {
                                        if (det_lignes != null)
                                        {
                                            // Same selection as the summing loop, so the same
                                            // details are written.
                                            if (det_lignes.art_id > 0 && det_lignes.art_type != "A" && det_lignes.art_type != "m" && det_lignes._num_ardp == num_doc)
                                            {
                                                //recuperation dans element de lot
                                                //le tva est celui de l'article pas celui du lot
                                                params_sql["v_art"] = det_lignes.art_id;

                                                //on regarde si on utilise le libelle lot ou si on utilise le libelle dans article
                                                string stLib = det_lignes.lib;
                                                // Labels come from the detail line, capped at 30
                                                // characters.
                                                params_sql["v_libelle"] = stLib.Substring(0, Math.Min(30, stLib.Length));
                                                params_sql["v_famille"] = det_lignes.famille;
                                                params_sql["v_qte"] = det_lignes.qte;
                                                // Cost is quantity times the detail's unit cost.
                                                params_sql["v_pruht"] = (det_lignes.qte * det_lignes.pruht);

                                                //on ne prend pas en compte le prix de l'article en cours
                                                //recupérer le tva de l'article dans l'element de lot et calculer le prix ht
                                                Tva tvas = Tva.Liste_tva_static.Where(x => x.Tva_id == det_lignes.ctva).First();
                                                // "NP" in the TVA label again means a 0 rate for the
                                                // HT derivation.
                                                decimal tva_taux_el = tvas.Tva_libelle.ToUpper().Contains("NP") ? 0 : tvas.Tva_taux;
                                                // Same HT formula as "M" lots, applied to the
                                                // detail's unit price at the menu ratio.
                                                decimal ht1 = (det_lignes.qte) * Math.Round((rapport * ((decimal)det_lignes.art_puvttc)) / (1 + tva_taux_el / 100), 2, MidpointRounding.AwayFromZero);
                                                params_sql["v_ht"] = ht1;
                                                // TVA is the rounded scaled TTC minus HT.
                                                decimal tv = Math.Round(((rapport * det_lignes.qte) * ((decimal)det_lignes.art_puvttc)), 2, MidpointRounding.AwayFromZero) - ht1;
                                                // Keeps the running rest of the menu total.
                                                tva_fin = tva_fin - (ht1 + tv);
                                                // The last detail absorbs the rest into HT and
                                                // clears the remainder.
                                                if (det_lignes.ligne == ligne_fin)
                                                {
                                                    // The rest is added to HT only, as for "M" lots.
                                                    ht1 = ht1 + tva_fin;
                                                    params_sql["v_ht"] = ht1;
                                                    tva_fin = 0;
                                                }
                                                //recuperation du reste pour eviter les centime oublié

                                                params_sql["v_tva"] = tv;
                                                // Counted before the zero-list-value reset just
                                                // below.
                                                MontantVenteVerif += ht1 + tv ;
                                                // Discount is the detail's list price at quantity
                                                // minus its charged share.
                                                params_sql["v_remise"] = det_lignes.qte * det_lignes.art_puvttc - ht1 - tv;
                                                params_sql["v_ctva"] = det_lignes.ctva;
                                                // When the details have no list value, they get zero
                                                // amounts and TVA code 0, and the menu line keeps
                                                // its own amounts.
                                                if (reste1 == 0)
                                                {
                                                    params_sql["v_ht"] = 0;
                                                    params_sql["v_tva"] = 0;
                                                    params_sql["v_ctva"] = 0;
                                                }
                                                if (tab_regl != null && tab_regl.Count > 0)
                                                {
                                                    if ((num_cli > 0 && !utiliseReglement) || (num_cli > 0 && !estFacturationImmediate))
                                                    {
                                                        params_sql["v_modp"] = null;
                                                    }
                                                    else
                                                    {
                                                        params_sql["v_modp"] = tab_regl[0].mode;
                                                    }
                                                }
                                                // Detail rows are posted with imput -1, whatever the
                                                // detail line carries.
                                                params_sql["v_imput"] = -1;

                                                //palettes voir comment faire meme stock
                                                params_sql["v_ref"] = null;



                                                //insertioin de la ligne de précision de lot
                                                idSeqVente++;

                                                //signature
                                                signatureVente = await ClassFonctions.SignVente(dialogService, ht1 + tv, date, ticketNum, idSeqVente, signatureVente, numPoste, nomSocetMaj);
                                                if (signatureVente.Trim() == "")
                                                {
                                                    dataService.RollbackTransaction();
                                                    mess_erreur += "\nSignature Vente non faite ! Opération annulée. ";
                                                    if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Signature vente non faite ! Opération annulée.", false, true); }
                                                    return (false, System.DateTime.Now, -1, -1, -1, -1);
                                                }
                                                params_sql["v_id_seq"] = idSeqVente;
                                                params_sql["v_signature"] = signatureVente;

                                                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));



                                                //suppression d'article ardp sur va_num
                                                if ((comTicketAnnule.Trim().Length > 0 || ticketNumAnulle > 0))
                                                {
                                                    stsql = st_del_ardp;
                                                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                                }

                                            }
                                        }
                                    }

                                    // The menu line itself is written after its details.
                                    params_sql["v_art"] = lig.art_id;
                                    if (lig.ref_id <= 0)
                                    {
                                        params_sql["v_ref"] = null;
                                    }
                                    else
                                    {
                                        params_sql["v_ref"] = lig.ref_id;
                                    }
                                    //on regarde si on utilise le libelle lot ou si on utilise le libelle dans article
                                    string stLib1 = lig.lib;
                                    // Label capped at 30 characters.
                                    params_sql["v_libelle"] = stLib1.Substring(0, Math.Min(stLib1.Length, 30));
                                    params_sql["v_famille"] = lig.famille;
                                    params_sql["v_qte"] = lig.qte;
                                    // Zero amounts avoid counting the menu twice, since its
                                    // details carry the money.
                                    params_sql["v_pruht"] = 0;
                                    params_sql["v_ht"] = 0;
                                    params_sql["v_tva"] = 0;
                                    params_sql["v_ctva"] = 0;
                                    //on met les valeurs a 0 pour ne pas etre comptabilisé 2 fois
                                    //si la gestion ne l'a pas gerée,les montants sont remis en DB
                                    if (reste1 == 0)
                                    {
                                        // With no list value on the details, the menu line keeps
                                        // its own cost, HT, TVA and code.
                                        params_sql["v_pruht"] = lig.pruht * lig.qte;
                                        params_sql["v_ht"] = lig.ht;
                                        params_sql["v_tva"] = lig.tva;
                                        params_sql["v_ctva"] = lig.ctva;
                                    }
                                    if (tab_regl != null && tab_regl.Count > 0)
                                    {
                                        if ((num_cli > 0 && !utiliseReglement) || (num_cli > 0 && !estFacturationImmediate))
                                        {
                                            await Ajouterparam(dialogService, params_sql, "v_modp", null);
                                        }
                                        else
                                        {
                                            await Ajouterparam(dialogService, params_sql, "v_modp", tab_regl[0].mode);
                                        }
                                    }
                                    // The menu line keeps its own discount.
                                    params_sql["v_remise"] = lig.remise;

                                    //on met le poste de charge de l'article en cours et non pas celui du lot pour plus de precision dans le plan comptable
                                    if (lig.imput > 0)
                                    {
                                        // A positive imput is stored. The TVA rule for imputs
                                        // between 60,000,000 and 69,999,999 applies as for other
                                        // lines.
                                        params_sql["v_imput"] = lig.imput;
                                        // Same 60,000,000 to 69,999,999 and 45,500,000 to
                                        // 45,599,999 rule as for lots.
                                        if (lig.imput >= 60000000 && lig.imput < 70000000)
                                        {
                                            params_sql["v_tva"] = 0;
                                            // The family must have a charge post, or Value throws.
                                            int postecharge = Stocks.Articles.Famille.Liste_familles_static.Where(x => x.Fam_id == Convert.ToInt32(lig.famille)).First().Fam_poste_charge.Value;
                                            if (postecharge >= 45500000 && postecharge < 45600000)
                                                params_sql["v_tva"] = lig.tva;
                                        }
                                    }

                                    else
                                    {
                                        params_sql["v_imput"] = null;
                                    }

                                    //insertioin de la ligne de précision de lot
                                    idSeqVente++;
                                    //signature
                                    signatureVente = await ClassFonctions.SignVente(dialogService, 0, date, ticketNum, idSeqVente, signatureVente, numPoste, nomSocetMaj);
                                    // The menu row is signed with amount 0.
                                    if (signatureVente.Trim() == "")
                                    {
                                        dataService.RollbackTransaction();
                                        mess_erreur += "\nSignature Vente non faite ! Opération annulée. ";
                                        if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Signature vente non faite ! Opération annulée.", false, true); }
                                        return (false, System.DateTime.Now, -1, -1, -1, -1);
                                    }

                                    params_sql["v_id_seq"] = idSeqVente;
                                    params_sql["v_signature"] = signatureVente;
                                    // Written with the sale template in stsql.
                                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));



                                    // Cancellation cleanup for the menu article.
                                    if ((comTicketAnnule.Trim().Length > 0 || ticketNumAnulle > 0))
                                    {
                                        stsql = st_del_ardp;
                                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                    }
                                    //consommations pas besoin ?
                                    if (veh_id > 0)
                                    {
                                        stsql = st_conso;
                                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                        stsql = st_vente;
                                    }
                                }
                                else
                                {


                                    // Plain article line.
                                    ttc = ttc + lig.ht + lig.tva;
                                    params_sql["v_art"] = lig.art_id;
                                    if (lig.ref_id <= 0)
                                    {
                                        params_sql["v_ref"] = null;
                                    }
                                    else
                                    {
                                        params_sql["v_ref"] = lig.ref_id;
                                    }
                                    //on regarde si on utilise le libelle lot ou si on utilise le libelle dans article
                                    string stLib = lig.lib;
                                    params_sql["v_libelle"] = stLib.Substring(0, Math.Min(lig.lib.Length, 30));
                                    // Gift line with a gift family set: the line is moved to the
                                    // gift family and posted to its real family's charge post. The
                                    // line object itself is changed, so the loyalty and accounting
                                    // loops further on see the gift family.
                                    if (lig.divers == "CADEAU FIDELITE" && ppf_famille_cadeau > 0)
                                    {
                                        //la famille cadeau est differente de la famille reele de l'article ,corrigeons ca 
                                        //on doit egalement mettre le poste de charge correspondant a la famille , pas celui que le client achete
                                        int? f_pdc = Stocks.Articles.Famille.Liste_familles_static.Where(x => x.Fam_id == lig.famille).First().Fam_poste_charge;
                                        // A real family without a charge post cancels the sale.
                                        if (f_pdc == null)
                                        {
                                            await ClassErreur.AfficheErreur(dialogService, "Erreur", "Pas de poste de charge défini sur la famille du produit cadeau client : " + lig.lib + "\nEnregistrement annulé!", false, true);
                                            dataService.RollbackTransaction();
                                            return (false, System.DateTime.Now, -1, -1, -1, -1);
                                        }
                                        // The real family's charge post is kept as imput before
                                        // the family is replaced.
                                        lig.imput = Stocks.Articles.Famille.Liste_familles_static.Where(x => x.Fam_id == lig.famille).First().Fam_poste_charge.Value;
                                        // From here the line belongs to the gift family.
                                        lig.famille = ppf_famille_cadeau;
                                    }
                                    // v_famille takes the family after any gift swap.
                                    params_sql["v_famille"] = lig.famille;
                                    params_sql["v_qte"] = lig.qte;
                                    params_sql["v_pruht"] = lig.pruht * lig.qte;
                                    params_sql["v_ht"] = lig.ht;
                                    params_sql["v_tva"] = lig.tva;
                                    // Line TTC, added to the total checked against the payments.
                                    decimal mton = lig.ht + lig.tva;
                                    // Only plain lines, lot elements and menu details feed this
                                    // total.
                                    MontantVenteVerif += mton;
                                    params_sql["v_ctva"] = lig.ctva;
                                    // Mode rule as for the other rows.
                                    if (tab_regl != null && tab_regl.Count > 0)
                                    {
                                        //si c'est un place gest commercial alors on envoit pas le(s) reglement(s)
                                        if ((num_cli > 0 && !utiliseReglement) || (num_cli > 0 && !estFacturationImmediate))
                                        {
                                            params_sql["v_modp"] = null;
                                        }
                                        else
                                        {
                                            params_sql["v_modp"] = tab_regl[0].mode;
                                        }
                                    }

                                    params_sql["v_remise"] = lig.remise;
                                    //on met le poste de charge specifié dans l'enregistrement de l'article qui peut etre -1 si on veut que la gestion de stock le gere 
                                    if (lig.imput > 0)
                                    {
                                        // Same imput and TVA rule as the lot and menu rows.
                                        params_sql["v_imput"] = lig.imput;
                                        if (lig.imput >= 60000000 && lig.imput < 70000000)
                                        {
                                            params_sql["v_tva"] = 0;
                                            int postecharge = Stocks.Articles.Famille.Liste_familles_static.Where(x => x.Fam_id == Convert.ToInt32(lig.famille)).First().Fam_poste_charge.Value;
                                            if (postecharge >= 45500000 && postecharge < 45600000)
                                                params_sql["v_tva"] = lig.tva;
                                        }
                                    }

                                    else
                                    {
                                        //dans le poste de charge car l'absence de poste de charge -1 n'est pas compatible dans les enregistrement
                                        params_sql["v_imput"] = null;
                                    }
                                    // Sequence id for this row, before signing.
                                    idSeqVente++;

                                    //signature
                                    signatureVente = await ClassFonctions.SignVente(dialogService, lig.ht + lig.tva, date, ticketNum, idSeqVente, signatureVente, numPoste, nomSocetMaj);
                                    // An empty signature cancels the whole sale.
                                    if (signatureVente.Trim() == "")
                                    {
                                        dataService.RollbackTransaction();
                                        mess_erreur += "\nSignature Vente non faite ! Opération annulée. ";
                                        if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Signature vente non faite ! Opération annulée.", false, true); }
                                        return (false, System.DateTime.Now, -1, -1, -1, -1);
                                    }
                                    params_sql["v_id_seq"] = idSeqVente;
                                    params_sql["v_signature"] = signatureVente;
                                    // Plain line insert.
                                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));



                                    // Cancellation cleanup for this article.
                                    if ((comTicketAnnule.Trim().Length > 0 || ticketNumAnulle > 0))
                                    {
                                        stsql = st_del_ardp;
                                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                    }
                                    //consommations
                                    if (veh_id > 0)
                                    {
                                        // Consumption row when a vehicle is given; its litrage is
                                        // the line quantity.
                                        stsql = st_conso;
                                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                        stsql = st_vente;
                                    }
                                    //ardp suppression et en creation
                                    if (lig._num_ardp > 0)
                                    {
                                        // ardp row linking this line to _num_ardp.
                                        stsql = st_ardp;
                                        params_sql["va_num"] = lig._num_ardp;
                                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                        stsql = st_vente;
                                    }
                                }
                            }
                            //on le met dans le multi stock sous caisse si demandé
                            if (multiStockVente && lig.code_stock >= 0)
                            {
                                //on check le numero
                                long matvsf = numAgv * (long)100000000000;
                                // vente_stock_fac ids use agency * 100,000,000,000 as a base:
                                // agency 3 starts at 300000000001. The highest id is read again
                                // for each line, so rows of one sale get consecutive ids.
                                long matvsfbis = (numAgv + 1) * (long)100000000000;
                                await Ajouterparam(dialogService, params_sql, "minvsf", matvsf);
                                await Ajouterparam(dialogService, params_sql, "maxvsf", matvsfbis);
                                stsql = "select case when max(vsf_id) is null then 0 else max(vsf_id) end as max " +
                                " from vente_stock_fac where vsf_id>=@minvsf and vsf_id<@maxvsf ";
                                
                                IEnumerable<long> listemax = await dataService.QueryAsync<long>(stsql, params_sql);
                                // An empty range returns 0 from the query.
                                long maxvsf = listemax.First();

                                // 0 means no row yet, so numbering starts just above the base.
                                if (maxvsf == 0) maxvsf = matvsf;
                                maxvsf = maxvsf + 1;

                                // Added through Ajouterparam because the first line introduces the
                                // key.
                                await Ajouterparam(dialogService, params_sql, "vsf_id", maxvsf);
                                // on traite les cas ou le eivent d'encaissement est differents des stock de ventes



                                if (params_sql["v_fac"] != null)
                                {
                                    //la facture est ok
                                    params_sql["vsf_fac"] = params_sql["v_fac"];
                                }
                                else
                                {
                                    //traitement des factures avec bl 
                                    //on prend le num de bl
                                    if (blNum > 0)
                                    {
                                        // Without an invoice, the delivery-note number stands in,
                                        // and then the company account id.
                                        params_sql["vsf_fac"] = blNum;
                                    }
                                    else
                                    {
                                        //le numero du compte client
                                        if (_compte_soc > 0)
                                        {
                                            // Company-account sales are recorded under the account
                                            // id.
                                            params_sql["vsf_fac"] = _compte_soc;
                                        }
                                        //on tombe ici si pas de bl
                                        else
                                        {
                                            // A cash sale with no invoice, note or account has no
                                            // document number for vente_stock_fac and is
                                            // cancelled.
                                            dataService.RollbackTransaction();
                                            mess_erreur = "Pas de n° de facture attribué pour vente_stock_fac\nEssayez de trouver d'ou cela vient et contactez BRALEZO ";
                                            if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Pas de n° de facture attribué pour vente_stock_fac\nEssayez de trouver d'ou cela vient et contactez BRALEZO ", false, true); }
                                            return (false, System.DateTime.Now, -1, -1, -1, -1);

                                        }

                                    }
                                }


                                //on regarde 
                                if (lig.code_stock < 200)
                                {

                                    // code_stock under 200 means delivered at sale: sale stock,
                                    // delivery code 0, delivered "O" and treated now. Codes of 200
                                    // and above are still to deliver: depot stock (or 1), the code
                                    // kept, delivered "N" and no treated date.
                                    stsql = " insert into vente_stock_fac  (vsf_id,vsf_caisse,vsf_fac,vsf_ref,vsf_art,vsf_qte,vsf_stock, " +
                                        " vsf_code_liv,vsf_livre,vsf_traite,vsf_date_traite) " +
                                        " values (@vsf_id,@v_caisse,@vsf_fac,@v_ref,@v_art,@v_qte,@vsf_stock, " +
                                        " @vsf_code_liv,@vsf_livre,@vsf_traite,getdate()) ";
                                    //ici la caisse
                                    params_sql["vsf_stock"] = stockVenteId;

                                    // Delivery code 0 marks an immediate hand-over.
                                    params_sql["vsf_code_liv"] = 0;
                                    params_sql["vsf_livre"] = "O";
                                }
                                else
                                {
                                    //a livrer
                                    stsql = " insert into vente_stock_fac  (vsf_id,vsf_caisse,vsf_fac,vsf_ref,vsf_art,vsf_qte,vsf_stock, " +
                                        " vsf_code_liv,vsf_livre,vsf_traite) " +
                                        " values (@vsf_id,@v_caisse,@vsf_fac,@v_ref,@v_art,@v_qte,@vsf_stock, " +
                                        " @vsf_code_liv,@vsf_livre,@vsf_traite) ";
                                    //on met le depot ou le stock de vente par defaut
                                    if (stockDepot <= 0)
                                    {
                                        // Without a depot, undelivered lines go to stock 1.
                                        params_sql["vsf_stock"] = 1;
                                    }
                                    else
                                    {
                                        params_sql["vsf_stock"] = stockDepot;
                                    }

                                    // The line's code_stock is stored as the delivery code.
                                    params_sql["vsf_code_liv"] = lig.code_stock;
                                    params_sql["vsf_livre"] = "N";
                                }
                                // A stock chosen on the line wins over both defaults.
                                if (lig.stk_id > 0)
                                {
                                    params_sql["vsf_stock"] = lig.stk_id;
                                }
                                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

                                //dans le cas ou l'on est pas en degradé on met à jour le stock de vente_art en fonction de ce que l'on vient de vendre
                                if (!estDegrade && estCaisse)
                                {
                                    // Decreases the quantity in every manual stock that references
                                    // this stock and belongs to this agency or to none. Rows whose
                                    // sma_util is -1 are left untouched.
                                    stsql = "update stock_manuel_article " +
                                        "set sma_qte=sma_qte-@v_qte,sma_util=@v_util " +
                                        " where sma_art=@v_art and sma_util<>-1 and sma_stk in " +
                                        " (select sm_id from stock_manuel where sm_ref_stk=@vsf_stock and (sm_agence is null or sm_agence=@sm_agence)) ";

                                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                                }






                            }

                        }

                        // One vente_date_limite row per line with a limit date, bound to the
                        // sequence id, article and quantity from the last sale row written.
                        if (lig.date_limite != null)
                        {
                            await Ajouterparam(dialogService, params_sql, "vdl_date", lig.date_limite);
                            stsql = st_v_date_limite;
                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                        }


                    }

                }
            }
            // Movement counter and signature, read once and carried across payments.
            string signMvt = "";
            long mvtId = 0;
            //on enregistre les encaissement
            st_err = "encaissement";
            // Credit sales that do not record payments as reglement rows get one signed cash
            // movement per payment. The movement carries the net amount and the customer id.
            if ((num_cli > 0 && !utiliseReglement) || (num_cli > 0 && !estFacturationImmediate))
            {

                // No payments, no movements; encaiss stays false and the reglement step runs.
                if (tab_regl != null && tab_regl.Count > 0)
                {

                    st_err = "encaissement non null";
                    foreach (Reglement reglo in tab_regl)
                    {

                        // Mode of this payment, also used by the movement row.
                        params_sql["v_modp"] = reglo.mode;
                        if ((num_cli > 0 && !utiliseReglement) || (num_cli > 0 && !estFacturationImmediate))
                        {
                            await Ajouterparam(dialogService, params_sql, "mc_montant", (reglo.montant - reglo.a_rendre));
                            await Ajouterparam(dialogService, params_sql, "mc_libelle", reglo.libelle);
                            await Ajouterparam(dialogService, params_sql, "mc_client", num_cli);
                            encaiss = true;
                            //pour les lignes de type encaissement, 2 cas sont possibles :onpasse par mvt_caisse (caisse centrale) ou par mvt_c_client(lignes caisse autres)
                            st_err = "! utilise reglement mvt id";
                            // The counter is read once, for the first payment; each later movement
                            // takes the next id and is signed on the previous loop pass.
                            if (mvtId <= 0)
                            {
                                var (mvtId1, signMvt1) = await ClassFonctions.DernierIdSeqEncaissement(dataService, dialogService, numPoste, nomSocetMaj);
                                // The counter's value is the last movement id used; the first
                                // movement takes the next one.
                                mvtId = mvtId1;
                                signMvt = signMvt1;
                            }
                            // A negative counter value cancels the sale.
                            if (mvtId < 0)
                            {
                                dataService.RollbackTransaction();
                                mess_erreur = "Erreur dans le calcul du numero d'encaissement.\nOpération annulée , veuillez prévenir votre fournisseur";
                                if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Erreur dans le calcul du numero d'encaissement.\nOpération annulée , veuillez prévenir votre fournisseur", false, true); }

                                return (false, System.DateTime.Now, -1, -1, -1, -1);

                            }
                            // Payments 20.00 and 5.00 from a counter at 700 give movements 701 and
                            // 702.
                            mvtId = mvtId + 1;
                            // Signature on the net amount, chained from the previous movement's
                            // signature.
                            signMvt = await ClassFonctions.SignEncaissement(dialogService, num_cli, reglo.montant - reglo.a_rendre, date, mvtId, signMvt, numPoste, nomSocetMaj);
                            if (signMvt.Trim() == "")
                            {
                                mess_erreur += "\nSignature mouvement  non faite ! Opération annulée. ";
                                if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Signature mouvement  non faite ! Opération annulée.", false, true); }
                                dataService.RollbackTransaction();
                                return (false, System.DateTime.Now, -1, -1, -1, -1);

                            }
                            // Stored so the compteur update at the end records the last id and
                            // signature.
                            await Ajouterparam(dialogService, params_sql, "mc_id_seq", mvtId);
                            await Ajouterparam(dialogService, params_sql, "mc_signature", signMvt);
                           

                            await Ajouterparam(dialogService, params_sql, "mc_modep", reglo.mode);
                            // Cash movement with code 'E', linked to the register, sub-register,
                            // post and agency.
                            stsql = "insert into mvt_caisse " +
                                "(mc_caisse,mc_sous_caisse,mc_date_mvt,mc_util,mc_libelle,mc_client, " +
                                "mc_montant,mc_mode_p,mc_ref,mc_code,mc_imput_cpt,mc_transf,mc_poste,mc_agence " +
                                ",mc_id_seq,mc_signature) values " +
                                "(@v_caisse,@v_sous_caisse,@v_date,@v_util,@mc_libelle,@mc_client, " +
                                "@mc_montant,@mc_modep,0,'E','',null,@v_poste,@agence ,@mc_id_seq,@mc_signature)";
                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                            // Cleared so a later statement does not reuse this payment's mode.
                            params_sql["v_modp"] = null;
                        }
                    }


                }




            }

            // Runs for every sale that did not go through cash movements: cash sales, immediate
            // invoices and credit sales without payments.
            long reglId = -1;
            string signatureReglement = "";
            // encaiss and the reglement rows never both happen in one sale.
            if (encaiss == false)
            {
                // Placeholders for the payment statement; regl_type takes the empty operation type
                // and regl_qte is 1.
                await Ajouterparam(dialogService, params_sql, "reg_montant", null);
                await Ajouterparam(dialogService, params_sql, "regl_rendu", null);
                await Ajouterparam(dialogService, params_sql, "reg_mode", null);
                await Ajouterparam(dialogService, params_sql, "regl_ordre", null);
                await Ajouterparam(dialogService, params_sql, "regl_type", typeOp);
                await Ajouterparam(dialogService, params_sql, "regl_qte", 1);
                st_err = "reglements 2";
                await Ajouterparam(dialogService, params_sql, "cli", num_cli > 0 ? (object)num_cli : null);
                st_err = "signature reglement";
                var (reglId1, signatureReglement1) = await ClassFonctions.DernierIdSeqReglement(dataService, dialogService, numPoste, nomSocetMaj);
                // The counter is read even when there are no payments; a negative value still
                // cancels the sale.
                reglId = reglId1;
                signatureReglement = signatureReglement1;
                // A negative counter value cancels the sale.
                if (reglId < 0)
                {
                    dataService.RollbackTransaction();
                    mess_erreur = "Erreur dans le calcul du numero de reglement\nOpération annulée , veuillez prévenir votre fournisseur";
                    if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Erreur dans le calcul du numero de reglement\nOpération annulée , veuillez prévenir votre fournisseur", false, true); }

                    return (false, System.DateTime.Now, -1, -1, -1, -1);
                }
                st_err = "tab_regl != null && utiliseReglement";
                // Payments become rows only when given and utiliseReglement is on; reste sums the
                // net amounts.
                if (tab_regl != null && utiliseReglement)
                {
                    st_err = "verif reglements";
                    //mise a jour precise des reglement en fonction de la réponse du net
                    decimal reste = 0;
                    // regl records that at least one payment row was processed, which selects the
                    // reglement counter update at the end.
                    foreach (Reglement reg in tab_regl)
                    {
                        regl = true;
                        params_sql["reg_mode"] = reg.mode;
                        // Net amount: 20.00 paid with 4.50 returned stores 15.50, and the change
                        // goes in regl_rendu.
                        params_sql["reg_montant"] = reg.montant - reg.a_rendre;
                        reste = reste + (reg.montant - reg.a_rendre);
                        params_sql["regl_rendu"] = reg.a_rendre;

                        // An order of 0 or less is stored as null.
                        if (reg.ordre > 0)
                        {
                            params_sql["regl_ordre"] = reg.ordre;
                        }
                        else
                        {
                            params_sql["regl_ordre"] = null;
                        }

                        // Consecutive ids from the counter, signed in payment order.
                        reglId++;

                        //signature
                        signatureReglement = await ClassFonctions.SignReglement(dialogService, reg.montant - reg.a_rendre, date, ticketNum, reglId, signatureReglement, numPoste, nomSocetMaj);
                        if (signatureReglement.Trim() == "")
                        {
                            mess_erreur += "\nSignature Reglement  non faite ! Opération annulée. ";
                            if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Signature Reglement  non faite ! Opération annulée.", false, true); }
                            dataService.RollbackTransaction();
                            return (false, System.DateTime.Now, -1, -1, -1, -1);

                        }
                        await Ajouterparam(dialogService, params_sql, "regl_id_seq", reglId);
                        await Ajouterparam(dialogService, params_sql, "regl_signature", signatureReglement);
                        // Always true inside this block, since the block itself requires
                        // utiliseReglement.
                        if (utiliseReglement)
                        {
                            // Reglement rows are written for cash sales and immediately invoiced
                            // sales.
                            if (estFacturationImmediate || num_cli <= 0)
                            {
                                stsql = "insert into reglement (regl_caisse,regl_sous_caisse,regl_mode, " +
                                    " regl_date,regl_montant,regl_rendu,regl_fac,regl_cli,regl_util,regl_ordre, " +
                                    " regl_ticket, regl_type,regl_qte,regl_agence,regl_id_seq,regl_signature,regl_poste ) " +
                                    " values (@v_caisse, @v_sous_caisse,@reg_mode,@v_date,@reg_montant,@regl_rendu,@v_fac,@cli,@v_util,@regl_ordre, " +
                                    " @ticket,@regl_type,@regl_qte,@agence,@regl_id_seq,@regl_signature,@v_poste )";
                                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                            }

                            // A deposit row only when an invoice number exists, which needs the
                            // immediate-invoice path.
                            if (accompte && num_cli > 0 && facNum > 0)
                            {
                                //insertion accompte
                                await Ajouterparam(dialogService, params_sql, "ac_bc", null);
                                stsql = " insert into accompte_client " +
                                    " (   ac_client,ac_bc,ac_fac,ac_date,ac_montant,ac_mode,ac_id_reglement " +
                                    " )  values " +
                                    " (   @cli,@ac_bc,@v_fac,@v_date,@reg_montant,@reg_mode,@regl_id_seq " +
                                    " ) ";
                                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                            }
                        }
                    }
                    if (num_cli <= 0 && MontantVenteVerif != reste && _compte_soc <= 0)
                    {
                        dataService.RollbackTransaction();
                        mess_erreur = "Erreur montant vente :" + MontantVenteVerif.ToString() + " différent de reglement : " + reste.ToString();
                        if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Erreur montant vente :" + MontantVenteVerif.ToString() + " différent de reglement : " + reste.ToString(), false, true); }
                        return (false, System.DateTime.Now, -1, -1, -1, -1);
                    }

                }
            }

            //ajout de points fidelite si client_fidele
            if (_client_fidele > 0)
            {
                // Loyalty points for a known loyalty customer, only when the points setting is not
                // 0.
                if (Parametrage.m_parametrage.Param_point_cli_fidel != 0)
                {
                    //on note la premiere venete en date de recul ou autre 1 y plus dans date_raz
                    string st_raison = "achat";
                    // cf_id and the reason are used by every loyalty statement below.
                    await Ajouterparam(dialogService, params_sql, "pf_raison", st_raison);
                    await Ajouterparam(dialogService, params_sql, "cf_id", _client_fidele);
                    await Ajouterparam(dialogService, params_sql, "cf_1ere_vente", System.DateTime.Today);
                    DateTime dt_raz = System.DateTime.Today.AddYears(1);
                    await Ajouterparam(dialogService, params_sql, "cf_date_raz", dt_raz);
                    // The first sale date and a reset date one year later are set only while the
                    // first sale date is empty.
                    stsql = "update client_fidele set cf_1ere_vente=@cf_1ere_vente,cf_date_raz=@cf_date_raz " +
                        "  where cf_pers=@cf_id and cf_1ere_vente is null ";
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

                    //on retire les points du client cf_points 
                    if (_pts_a_retirer > 0)
                    {
                        // Redeemed points are taken off the balance and logged as a negative
                        // "remise" entry.
                        stsql = "update client_fidele set cf_points=cf_points-@points_retr " +
                        "  where cf_pers=@cf_id";
                        await Ajouterparam(dialogService, params_sql, "points_retr", _pts_a_retirer);
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                        st_raison = "remise";
                        // Logged as -points_retr with the register and agent.
                        stsql = "insert into points_fidelite " +
                            " (pf_client,pf_date,pf_points,pf_agent,pf_caisse,pf_sous_caisse,pf_raison) " +
                            " values (@cf_id,@v_date,-@points_retr,@v_util,@v_caisse,@v_sous_caisse,@pf_raison) ";
                        params_sql["pf_raison"] = st_raison;
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    }


                    //on regarde le nb de points a ajouuter "
                    decimal points_a_ajouter = (int)Math.Ceiling(totTTC / (decimal)Parametrage.m_parametrage.Param_point_cli_fidel);
                    // Positive setting N: one point per started N of TTC (ceiling), so 25.30 at N
                    // = 10 gives 3. Negative setting: TTC times |N| rounded up, so 25.30 at -2
                    // gives 51.
                    if (Parametrage.m_parametrage.Param_point_cli_fidel < 0)
                    {
                        points_a_ajouter = (int)Math.Ceiling(totTTC * (decimal)(-Parametrage.m_parametrage.Param_point_cli_fidel));
                    }

                    //parametrages spécifiques supplémentaires
                    if (Param_points_fidele.Liste_param_points_fidel_static != null && Param_points_fidele.Liste_param_points_fidel_static.Count() > 0 && Param_points_fidele.Liste_param_points_fidel_static.First().Ppf_points_si_sup_montant == "O")
                    {
                        // When the first settings entry asks for it, full units are counted
                        // (floor) instead: 25.30 gives 2 at 10 and 50 at -2.
                        points_a_ajouter = (int)Math.Floor(totTTC / (decimal)Parametrage.m_parametrage.Param_point_cli_fidel);
                        if (Parametrage.m_parametrage.Param_point_cli_fidel < 0)
                        {
                            points_a_ajouter = (int)Math.Floor(totTTC * (decimal)(-Parametrage.m_parametrage.Param_point_cli_fidel));
                        }
                    }

                    //si on ajoute des points uniquement sur vente sans remise
                    if (pts_fidel_sur_vente_non_remise)
                    {
                        // Replaces the count by the plain TTC sum of undiscounted lines; the
                        // setting is not applied here.
                        points_a_ajouter = 0;
                        // This loop and the two family loops read every entry without a null
                        // check.
                        foreach (Class_ligne_vente det_lignes in tab_lignes)
                        {
                            if (det_lignes.art_id > 0)
                            {
                                if (det_lignes.remise == 0)
                                {
                                    points_a_ajouter += det_lignes.ht + det_lignes.tva;
                                }
                            }
                        }
                    }
                    //parametrage plus fin avec les familles
                    if (Famille_points.Liste_Famille_points_static != null && Famille_points.Liste_Famille_points_static.Count() > 0)
                    {
                        // A family list, when present, replaces the previous count with the TTC
                        // sum of lines whose family is listed.
                        points_a_ajouter = 0;
                        //on parcoure les lignes
                        foreach (Class_ligne_vente det_lignes in tab_lignes)
                        {
                            if (det_lignes.art_id > 0)
                            {
                                //recuperation du parametre de points pour cette famille
                                Famille_points fam_pt = Famille_points.Liste_Famille_points_static.Where(x => x.Fp_famille == det_lignes.famille).FirstOrDefault();
                                // Unlisted families earn nothing.
                                if (fam_pt != null)
                                {
                                    //on ajoute uniquement si famille dans parametres
                                    points_a_ajouter += det_lignes.ht + det_lignes.tva;
                                }

                            }
                        }
                    }


                    // A per-family multiplier list, when present, replaces every earlier count.
                    // Each listed family gives TTC times its multiplier: 20.00 at 2 adds 40.
                    if (Points_fidelite_famille.Liste_Points_fidelite_famille_static != null && Points_fidelite_famille.Liste_Points_fidelite_famille_static.Count() > 0)
                    {
                        points_a_ajouter = 0;
                        //on parcoure les lignes
                        foreach (Class_ligne_vente det_lignes in tab_lignes)
                        {
                            if (det_lignes.art_id > 0)
                            {
                                //recuperation du parametre de points pour cette famille
                                Points_fidelite_famille ptfidfam = Points_fidelite_famille.Liste_Points_fidelite_famille_static.Where(x => x.Pff_fam == det_lignes.famille).FirstOrDefault();
                                if (ptfidfam != null)
                                {
                                    //on ajoute uniquement si famille dans parametres
                                    if (ptfidfam.Pff_points != 0)
                                    {
                                        // A multiplier of 0 adds nothing.
                                        decimal multiplicateur = ptfidfam.Pff_points;
                                        // Fractional points are possible here, as the result is
                                        // not rounded.
                                        points_a_ajouter = points_a_ajouter + ((det_lignes.ht + det_lignes.tva) * multiplicateur);
                                    }
                                }

                            }
                        }
                    }

                    //parametrage supplémentaires double point le mardi 
                    st_raison = "achat";
                    // Settings in the first entry only are read.
                    if (Param_points_fidele.Liste_param_points_fidel_static != null && Param_points_fidele.Liste_param_points_fidel_static.Count() > 0 && Param_points_fidele.Liste_param_points_fidel_static.First().Ppf_double_point_mardi == "O")
                    {
                        // Doubles on the first Tuesday of the month: the date seven days earlier
                        // lies in another month. A Tuesday on the 5th doubles; one on the 12th
                        // does not.
                        if (DateTime.Today.DayOfWeek == DayOfWeek.Tuesday && DateTime.Today.AddDays(-7).Month != DateTime.Today.Month) { points_a_ajouter = points_a_ajouter * 2; st_raison = "mardi"; }


                    }
                    //parametrage supplémentaires
                    if (Seuil_ajout_points.Liste_Seuil_ajout_points_static != null && Seuil_ajout_points.Liste_Seuil_ajout_points_static.Count() > 0)
                    {
                        // Threshold bonuses use the customer's unexpired points before this sale's
                        // addition. Each threshold crossed adds its bonus: 95 points before and 10
                        // added cross 100, and a bonus of 20 makes 30.
                        string ptclient = "select  case when sum(pf_points) is null then 0 else sum(pf_points)  end " +
                        "from points_fidelite " +
                        " where pf_client=@cf_id and pf_perime is null";
                        IEnumerable<int> tablept = await dataService.QueryAsync<int>(ptclient, params_sql);

                        // Sum of pf_points over rows without an expiry mark; 0 when there are
                        // none.
                        int point_avant = tablept.First();
                        //calcul des +
                        bool premier_pallier = false;
                        // Bonuses add to points_a_ajouter as the loop runs, so one bonus can push
                        // the total past a later threshold in list order.
                        foreach (Seuil_ajout_points pallier in Seuil_ajout_points.Liste_Seuil_ajout_points_static)
                        {
                            // A threshold counts only when the balance moves from below it to at
                            // or above it.
                            if (point_avant < pallier.Sap_seuil && point_avant + points_a_ajouter >= pallier.Sap_seuil)
                            {
                                premier_pallier = true;
                                points_a_ajouter = points_a_ajouter + pallier.Sap_points;
                            }
                        }
                        // The reason becomes "achat+seui" or "mardi+seui" when a bonus applied.
                        if (premier_pallier)
                        {
                            st_raison = st_raison + "+seui";
                        }
                    }


                    // Balance and lifetime total both grow by the final count.
                    stsql = "update client_fidele set cf_points=cf_points+@points, " +
                    " cf_cumul_points=cf_cumul_points+@points where cf_pers=@cf_id";
                    await Ajouterparam(dialogService, params_sql, "points", points_a_ajouter);
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

                    // History row with the final count and reason.
                    stsql = "insert into points_fidelite " +
                    " (pf_client,pf_date,pf_points,pf_agent,pf_caisse,pf_sous_caisse,pf_raison) " +
                    " values (@cf_id,@v_date,@points,@v_util,@v_caisse,@v_sous_caisse,@pf_raison) ";
                    params_sql["pf_raison"] = st_raison;
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                }

                //cadeau client fidele
                foreach (Class_ligne_vente det_lignes in tab_lignes)
                {
                    // Each gift line is logged with the points taken off. points_retr is 0 when
                    // no points were taken off.
                    if (det_lignes.divers == "CADEAU FIDELITE")
                    {
                        // Gift rows are logged whenever a loyalty customer is given, even when the
                        // points setting is 0.
                        stsql = " insert into cadeau_client_fidel " +
                            " (ccf_client,ccf_art,ccf_date,ccf_points,ccf_agent,ccf_caisse,ccf_sous_caisse) " +
                            " values (@cf_id,@ccf_art ,@v_date,@points_retr,@v_util,@v_caisse,@v_sous_caisse) ";
                        await Ajouterparam(dialogService, params_sql, "ccf_art", det_lignes.art_id);
                        if (!params_sql.ContainsKey("points_retr")) { await Ajouterparam(dialogService, params_sql, "points_retr", 0); }
                        await Ajouterparam(dialogService, params_sql, "cf_id", _client_fidele);
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    }
                }
            }

            //les cheques
            if (tab_infos_cheq != null && tab_infos_cheq.Count > 0)
            {
                // Cheque rows go to cheque_encaiss, linked to the invoice number when there is
                // one.
                string st_ch_encaiss = "insert into cheque_encaiss (ch_id,ch_date,ch_montant, " +
                    "ch_date_echeance,ch_client,ch_nom,ch_banque,ch_num_cheq,ch_encaiss,ch_traite, " +
                    "ch_caisse,ch_sous_caisse  ,ch_facture,ch_ordre,ch_a_echanger,ch_agence  )" +
                    " values(@ch_id,@v_date,@ch_montant,@ch_date_echeance,@ch_client,@ch_nom, " +
                    "@ch_banque,@ch_num_cheq,@ch_encaiss,@ch_traite,@v_caisse,@v_sous_caisse  " +
                    ",@v_fac,@ch_ordre,@ch_a_echanger,@ch_agence  )";
                // Placeholders for the cheque statement; agency bound once.
                await Ajouterparam(dialogService, params_sql, "ch_date_echeance", null);
                await Ajouterparam(dialogService, params_sql, "ch_encaiss", "O");
                await Ajouterparam(dialogService, params_sql, "ch_client", null);
                await Ajouterparam(dialogService, params_sql, "ch_nom", null);
                await Ajouterparam(dialogService, params_sql, "ch_banque", null);
                await Ajouterparam(dialogService, params_sql, "ch_num_cheq", null);
                await Ajouterparam(dialogService, params_sql, "ch_traite", null);
                await Ajouterparam(dialogService, params_sql, "ch_montant", null);
                await Ajouterparam(dialogService, params_sql, "ch_ordre", null);
                await Ajouterparam(dialogService, params_sql, "ch_a_echanger", null);
                await Ajouterparam(dialogService, params_sql, "ch_agence", numAgence);
                // Position of the cheque in the list, which keeps ids distinct within one sale.
                int num_cheque = 0;
                foreach (Class_cheq_encaiss infos_cheq in tab_infos_cheq)
                {
                    num_cheque++;
                    // Id = post * 10^14 + 10 * a 12-digit clock stamp + position. Post 2 with
                    // stamp S and the first cheque gives 2*10^14 + 10*S + 1.
                    long ch_id = (numPoste * (long)100000000000000) + Convert.ToInt64(DateTime.Now.ToString("yyMMddhhmmss")) * 10 + num_cheque;
                    await Ajouterparam(dialogService, params_sql, "ch_id", ch_id);
                    // A due date means a deferred cheque: not cashed, plus a cash movement. No due
                    // date means cashed at once ("O").
                    if (infos_cheq.echeance != date_null)
                    {
                        params_sql["ch_date_echeance"] = infos_cheq.echeance;
                        params_sql["ch_encaiss"] = null;
                    }
                    else
                    {
                        params_sql["ch_date_echeance"] = null;
                        params_sql["ch_encaiss"] = "O";
                    }

                    // The customer is stored only for customer sales.
                    if (num_cli > 0)
                    {
                        params_sql["ch_client"] = num_cli;




                    }
                    else
                    {
                        params_sql["ch_client"] = null;
                    }
                    // Name cut to 20 characters, which is also the movement label below.
                    params_sql["ch_nom"] = infos_cheq.nom.Substring(0, Math.Min(20, infos_cheq.nom.Length));
                    params_sql["ch_banque"] = infos_cheq.banq;
                    params_sql["ch_num_cheq"] = infos_cheq.num_cheq;
                    params_sql["ch_montant"] = infos_cheq.montant;
                    params_sql["ch_ordre"] = infos_cheq.ordre;
                    // Exchange flag "O" or null.
                    if (infos_cheq.a_echanger)
                    {
                        params_sql["ch_a_echanger"] = "O";
                    }
                    else
                    {
                        params_sql["ch_a_echanger"] = null;
                    }
                    // stsql is set each time because the movement insert below replaces it.
                    stsql = st_ch_encaiss;
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

                    //si celacompte en mvt_caisse
                    if (params_sql["ch_encaiss"] == null)
                    {
                        // Deferred cheques also add a cash movement with mode 'X', ref 99999 and
                        // code 'Z'.
                        stsql = "insert into mvt_caisse " +
                            "(mc_caisse,mc_sous_caisse,mc_date_mvt,mc_util,mc_libelle,mc_client, " +
                            "mc_montant,mc_mode_p,mc_ref,mc_code,mc_imput_cpt,mc_transf,mc_poste) values " +
                            "(@v_caisse,@v_sous_caisse,@v_date,@v_util,@ch_nom,@ch_client, " +
                            "@ch_montant,'X',99999,'Z',null,null,@v_poste)";
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    }

                }
            }
            // Free remark tied to the ticket. Apostrophes become spaces before the insert.
            if (_remarque.Trim() != "")
            {
                // The replaced text goes through the bound parameter, like every other value.
                await Ajouterparam(dialogService, params_sql, "rv_remarque", _remarque.Replace("'", " "));
                stsql = "insert into remarque_vente " +
                    " (rv_date,rv_remarque,rv_caisse,rv_sous_caisse,rv_ticket) " +
                    " values (@v_date,@rv_remarque,@v_caisse,@v_sous_caisse,@ticket) ";
                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

            }
            // A gift voucher is marked as returned on this register, sub-register, company and
            // ticket.
            if (_kdo_id != 0)
            {
                // The company id comes from the current company.
                await Ajouterparam(dialogService, params_sql, "soc", Societe.Societe_en_cours.Soc_Id);
                await Ajouterparam(dialogService, params_sql, "kdo_id", _kdo_id);
                //on marque la carte
                stsql = " update cheque_cadeau " +
                     " set kdo_caisse_retour=@v_caisse,kdo_sous_caisse_retour=@v_sous_caisse,kdo_soc_retour=@soc,kdo_ticket_retour=@ticket " +
                     " where kdo_id=@kdo_id";
                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

            }

            //registre carburant
            if (tab_registre_carb != null && tab_registre_carb.Count > 0)
            {
                // One fuel register row per entry. Name and address lines are cut to 25 characters
                // on the entry objects themselves.
                stsql = "insert into registre_carb " +
                    " (reg_carb,reg_date,reg_client,reg_conteneur,reg_qte,reg_montant,reg_nom,reg_ad1,reg_ad2,reg_caisse) values " +
                    " (@regi_carb,@v_date,@regi_client,@regi_conteneur,@regi_qte,@regi_montant,@regi_nom,@regi_ad1,@regi_ad2,@v_caisse)";
                await Ajouterparam(dialogService, params_sql, "regi_carb", null);
                await Ajouterparam(dialogService, params_sql, "regi_client", null);
                await Ajouterparam(dialogService, params_sql, "regi_conteneur", null);
                await Ajouterparam(dialogService, params_sql, "regi_qte", null);
                await Ajouterparam(dialogService, params_sql, "regi_montant", null);
                await Ajouterparam(dialogService, params_sql, "regi_nom", null);
                await Ajouterparam(dialogService, params_sql, "regi_ad1", null);
                await Ajouterparam(dialogService, params_sql, "regi_ad2", null);
                // Customer 0 or less is stored as null.
                foreach (Registre_carburant registre in tab_registre_carb)
                {
                    params_sql["regi_carb"] = registre.carb;
                    if (registre.cli > 0)
                    {
                        params_sql["regi_client"] = registre.cli;
                    }
                    else
                    {
                        params_sql["regi_client"] = null;
                    }
                    params_sql["regi_conteneur"] = registre.conteneur;
                    params_sql["regi_qte"] = registre.qte;
                    params_sql["regi_montant"] = registre.montant;
                    //on limite la taille des textes
                    int longueurMax = 25;
                    // The caller's objects keep the shortened texts after the call.
                    if (registre.nom.Length > longueurMax) { registre.nom = registre.nom.Substring(0, longueurMax); }
                    if (registre.ad1.Length > longueurMax) { registre.ad1 = registre.ad1.Substring(0, longueurMax); }
                    if (registre.ad2.Length > longueurMax) { registre.ad2 = registre.ad2.Substring(0, longueurMax); }
                    params_sql["regi_nom"] = registre.nom;
                    params_sql["regi_ad1"] = registre.ad1;
                    params_sql["regi_ad2"] = registre.ad2;
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                }
            }


            //cartes cadeaux stations
            if (_reservation_client_id > 0)
            {
                // A customer reservation is closed and tied to this register.
                await Ajouterparam(dialogService, params_sql, "res_id", _reservation_client_id);
                //on marque la carte
                stsql = " update reservation_client  set " +
                    " res_caisse_retour=@v_caisse,res_sous_caisse_retour=@v_sous_caisse,res_clos='O' where res_id=@res_id ";
                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

            }
            //carte station recharge
            if (_carte_station_code.Trim() != "")
            {
                // Each station card gets a reglement_carte row built from the card's current
                // holder, and then the card is cleared. Several cards come as a ";"-separated
                // list: "A;B;C" handles A and B in the loop and C after it.
                await Ajouterparam(dialogService, params_sql, "cs_code", null);
                // The INSERT ... SELECT writes nothing when the code matches no card.
                string stsql1 = "insert into reglement_carte (rc_caisse,rc_sous_caisse,rc_date,rc_code,rc_commande,rc_agent " +
                   ",rc_montant_vente,rc_mode_compl) " +
                   " select @v_caisse, @v_sous_caisse,@v_date,@cs_code,cs_personne,@v_util,0,0 " +
                   " from carte_station where cs_code=@cs_code ";
                // Clearing sets the holder to 0 and empties the exit fields.
                string stsql2 = "update carte_station set cs_personne=0,cs_caisse_sortie=null,cs_sous_caisse_sortie=null,cs_agent_sortie=null where cs_code=@cs_code ";
                //pour resto
                if (_carte_station_code.Contains(";"))
                {
                    // A ";" at the very start is dropped; a trailing ";" leaves an empty code for
                    // the final step.
                    while (_carte_station_code.Contains(";"))
                    {
                        // on utilise plusieurs cartes stations ... les separateurs sont ";" 
                        int position = _carte_station_code.IndexOf(";");
                        // A ";" at position 0 holds no card and is dropped.
                        if (position > 0)
                        {
                            //on prends la carte
                            string _carte_recharg = _carte_station_code.Substring(0, position);
                            //on enleve la carte et le ";" de la variable pour ensuite boucler
                            _carte_station_code = _carte_station_code.Substring(_carte_station_code.IndexOf(";") + 1, _carte_station_code.Length - (_carte_station_code.IndexOf(";") + 1));
                            params_sql["cs_code"] = _carte_recharg.Trim();
                            stsql = stsql1;
                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                            stsql = stsql2;
                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                        }
                        else
                        {
                            _carte_station_code = _carte_station_code.Substring(1);
                        }
                    }
                    //on met la derniere recharge 
                    params_sql["cs_code"] = _carte_station_code.Trim();
                    // The last card, or an empty code after a trailing ";", goes through the same
                    // pair of statements.
                    stsql = stsql1;
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    stsql = stsql2;
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                }
                else
                {
                    //normal
                    params_sql["cs_code"] = _carte_station_code.Trim();
                    // Single card without separators.
                    stsql = stsql1;
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    stsql = stsql2;
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                }
            }

            //menu et commande_menu
            if (_liste_menu != null && _liste_menu.Count > 0)
            {
                // Restaurant orders use ids in agency * 10,000,000 ranges: agency 3 gives 30000001
                // first, then the highest id plus one.
                stsql = "select case when max(com_id) is null then 0 else max(com_id) end as com_id_max from commande_menu " +
                    " where com_id>=@debcom and com_id<@fincom ";
                //matrice_com
                int codearticle = 10000000;
                // Bounds of the agency's order-id range.
                await Ajouterparam(dialogService, params_sql, "debcom", (numAgv * codearticle));
                await Ajouterparam(dialogService, params_sql, "fincom", ((numAgv + 1) * codearticle));
                IEnumerable<int> tabcom = await dataService.QueryAsync<int>(stsql, params_sql);

                // 0 means no order yet in the range.
                int com_id = tabcom.First();
                if (com_id == 0)
                {
                    com_id = numAgv * codearticle;
                }
                // First order of the range is base + 1.
                com_id++;
                await Ajouterparam(dialogService, params_sql, "com_id", com_id);
                // _commande_menu must be set whenever a menu list is given, or the lookups throw.
                await Ajouterparam(dialogService, params_sql, "com_nom", _commande_menu._nom);
                await Ajouterparam(dialogService, params_sql, "com_num", _commande_menu._num_commande);
                await Ajouterparam(dialogService, params_sql, "com_table", _commande_menu._table);
                await Ajouterparam(dialogService, params_sql, "com_couverts", _commande_menu._couverts);
                stsql = "insert into commande_menu (com_id,com_nom,com_date,com_caisse,com_sous_caisse,com_num, " +
                    " com_table,com_couverts) " +
                    " values (@com_id,@com_nom,@v_date,@v_caisse,@v_sous_caisse,@com_num, " +
                    " @com_table,@com_couverts) ";
                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));


                await Ajouterparam(dialogService, params_sql, "comm_menu", null);
                await Ajouterparam(dialogService, params_sql, "comm_prix", null);
                await Ajouterparam(dialogService, params_sql, "comm_ordre", null);
                await Ajouterparam(dialogService, params_sql, "cmma_rubrique", null);
                await Ajouterparam(dialogService, params_sql, "cmma_article", null);
                await Ajouterparam(dialogService, params_sql, "cmma_commentaire", null);
                //on parcours les menus
                foreach (Class_menu classmenu in _liste_menu)
                {
                    // One row per menu with price 0, ordered by the menu's line.
                    params_sql["comm_menu"] = classmenu._menu_id;
                    // Prices stay on the sale lines; menu rows carry 0.
                    params_sql["comm_prix"] = 0;
                    params_sql["comm_ordre"] = classmenu._ligne;
                    stsql = " insert into commande_menu_menu (comm_commande,comm_menu,comm_prix,comm_ordre) " +
                          "  values (@com_id,@comm_menu,@comm_prix,@comm_ordre) ";
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

                    //pour les elements menus
                    foreach (Class_menu_art classmenuart in classmenu._elem_menu)
                    {
                        // One row per chosen article in each menu, with its section and comment.
                        params_sql["cmma_rubrique"] = classmenuart._rub;
                        params_sql["cmma_article"] = classmenuart._art_id;
                        params_sql["cmma_commentaire"] = classmenuart._comm;
                        stsql = " insert into commande_menu_menu_article " +
                            " (cmma_commande,cmma_menu,cmma_ordre_commande,cmma_rubrique,cmma_article,cmma_commentaire) " +
                            " values (@com_id,@comm_menu,@comm_ordre,@cmma_rubrique,@cmma_article,@cmma_commentaire) ";
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    }
                }
            }

            //tickets tamoil
            if (_ticket_tamoil != null && _ticket_tamoil.Trim() != "")
            {
                // Parses "key=value" lines of the tagged transaction text. Every one of its twelve
                // fields must be present, because the logging step reads each key from params_sql
                // and a missing one throws and rolls the sale back.
                string[] tab_ticket = _ticket_tamoil.Split('\n');
                // Date part used by the hour line; it stays at the fixed default if the date line
                // comes after the hour line or is missing.
                DateTime dategeti = Convert.ToDateTime("01/01/2000");
                // Each line is checked against every prefix, so the order of the lines does not
                // matter except for the date and hour.
                foreach (string lig in tab_ticket)
                {
                    string sss = "UIDTAG=";
                    if (lig.StartsWith(sss))
                    {
                        await Ajouterparam(dialogService, params_sql, "ttt_tag_id", lig.Replace(sss, "").Trim());
                    }
                    sss = "agentID=";
                    if (lig.StartsWith(sss))
                    {
                        await Ajouterparam(dialogService, params_sql, "ttt_agent_id", lig.Replace(sss, "").Trim());
                    }
                    sss = "caisseID=";
                    if (lig.StartsWith(sss))
                    {
                        await Ajouterparam(dialogService, params_sql, "ttt_caisse_id", lig.Replace(sss, "").Trim());
                    }
                    sss = "coderep=";
                    if (lig.StartsWith(sss))
                    {
                        await Ajouterparam(dialogService, params_sql, "ttt_code_rep", lig.Replace(sss, "").Trim());
                    }

                    sss = "mesgrep=";
                    if (lig.StartsWith(sss))
                    {
                        await Ajouterparam(dialogService, params_sql, "ttt_message_rep", lig.Replace(sss, "").Trim());
                    }
                    sss = "TermID=";
                    if (lig.StartsWith(sss))
                    {
                        await Ajouterparam(dialogService, params_sql, "ttt_term_id", lig.Replace(sss, "").Trim());
                    }
                    sss = "trxID=";
                    if (lig.StartsWith(sss))
                    {
                        await Ajouterparam(dialogService, params_sql, "ttt_trx_id", lig.Replace(sss, "").Trim());
                    }
                    sss = "solderest=";
                    if (lig.StartsWith(sss))
                    {
                        // The remaining balance arrives as a whole number and is stored divided by
                        // 100: 1250 becomes 12.50.
                        decimal solde_restant = (Convert.ToDecimal(lig.Replace(sss, "").Trim()) / 100);
                        await Ajouterparam(dialogService, params_sql, "ttt_solde_restant", solde_restant);
                    }
                    sss = "DateGETI=";
                    if (lig.StartsWith(sss))
                    {
                        // Dashes in the date are turned into slashes before parsing with the
                        // current culture.
                        dategeti = Convert.ToDateTime(lig.Replace(sss, "").Replace("-", "/"));
                    }
                    sss = "HeureGETI=";
                    if (lig.StartsWith(sss))
                    {
                        // Combines the parsed date with the hour text; the hour value is not
                        // trimmed.
                        dategeti = Convert.ToDateTime(dategeti.ToShortDateString() + " " + lig.Replace(sss, ""));
                        await Ajouterparam(dialogService, params_sql, "ttt_date_heure_geti", dategeti);
                    }
                    sss = "stationID=";
                    if (lig.StartsWith(sss))
                    {
                        await Ajouterparam(dialogService, params_sql, "ttt_station_id", lig.Replace(sss, "").Trim());
                    }
                    sss = "ticketID=";
                    if (lig.StartsWith(sss))
                    {
                        await Ajouterparam(dialogService, params_sql, "ttt_ticket_id", lig.Replace(sss, "").Trim());
                    }
                    sss = "Nomclt=";
                    if (lig.StartsWith(sss))
                    {
                        await Ajouterparam(dialogService, params_sql, "ttt_nom_cli", lig.Replace(sss, "").Trim());
                    }
                }
                //log
                st_err = "transaction tag tamoil " + params_sql["ttt_tag_id"].ToString()
                    + ";" + params_sql["ttt_agent_id"].ToString() + ";" + params_sql["ttt_caisse_id"].ToString()
                    + ";" + params_sql["ttt_code_rep"].ToString() + ";" + params_sql["ttt_message_rep"].ToString()
                    + ";" + params_sql["ttt_term_id"].ToString() + ";" + params_sql["ttt_trx_id"].ToString()
                    + ";" + params_sql["ttt_solde_restant"].ToString() + ";" + params_sql["ttt_date_heure_geti"].ToString()
                    + ";" + params_sql["ttt_station_id"].ToString() + ";" + params_sql["ttt_ticket_id"].ToString()
                    + ";" + params_sql["ttt_nom_cli"].ToString() + ";";

                //ajout de la transaction
                stsql = "insert into transaction_tag_tamoil " +
                  " ( ttt_caisse_bralezo_id,ttt_date,ttt_tag_id,ttt_agent_id,ttt_caisse_id,ttt_code_rep,ttt_message_rep, " +
                  " ttt_term_id,ttt_trx_id,ttt_solde_restant,ttt_date_heure_geti,ttt_station_id,ttt_ticket_id,ttt_nom_cli) " +
                  " values ( @v_caisse,@v_date,@ttt_tag_id,@ttt_agent_id,@ttt_caisse_id,@ttt_code_rep,@ttt_message_rep, " +
                  " @ttt_term_id,@ttt_trx_id,@ttt_solde_restant,@ttt_date_heure_geti,@ttt_station_id,@ttt_ticket_id,@ttt_nom_cli) ";
                // Written with the register and sale timestamp.
                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

            }

            // Pump-seller row when the setting is "O" and a pump is given.
            if (Parametrage.m_parametrage.Param_pompe_vendeur == "O" && pompe > 0)
            {
                // Records which attendant served which pump at the sale time.
                stsql = "insert into vente_pompe_vendeur (vpv_date,vpv_pompiste,vpv_pompe) " +
                    " values (@v_date ,@pompiste,@pompe) ";
                await Ajouterparam(dialogService, params_sql, "pompiste", pompiste);
                await Ajouterparam(dialogService, params_sql, "pompe", pompe);
                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
            }


            // Without the register option, this sale posts its own entries: stock moves, one
            // product entry per line or per family and rate, collected TVA, discount, the
            // customer-side counterpart, and each payment.
            if (Parametrage.m_parametrage.Param_caisse == "N")//on gere les ecritures sinon avec la caisse
            {
                //si pas ecriture on gere ecritures 
                string st_ec = " insert into ecriture_comptable " +
                    " (ec_date_ecr,ec_journal,ec_code_ana,ec_poste,ec_libelle,ec_ref,ec_montant, " +
                    "ec_deb_cred,ec_util,ec_date_util,ec_ag) " +
                    "values(@date_ecr,@journal,@code_ana, @num_cpt,@libelle,@ref,@montant,@deb_cred,@agent,@date_agent,@ec_ag) ";

                // Same entry with a customer id, for the customer ledger.
                string st_ec_cli = "insert into ecriture_client (ec_date_ecr,ec_journal, ec_code_ana,ec_libelle,ec_ref,ec_montant,ec_deb_cred,ec_util, " +
                                  "ec_date_util,ec_client,ec_ag) " +
                                  "values(@date_ecr,@journal,@code_ana, " +
                                  "@libelle,@ref,@montant,@deb_cred,@agent,@date_agent,@client,@ec_ag)";

                // Creates the account in plan_comptable with its title when it does not exist yet.
                string st_plan = "if not exists( select pc_poste from plan_comptable " +
                     " where pc_poste=@num_cpt) begin insert into plan_comptable (pc_poste, pc_intitule) values(@num_cpt,@intitule) end";

                // Reduces stock_article for the stock and article with no reference, or creates
                // the row with a negative quantity.
                string st_stock = "if exists (select sa_art from stock_article where " +
                    " sa_stock=@stock and sa_art=@art and sa_ref is null) " +
                    " update stock_article set sa_qte=sa_qte-@qte, " +
                    " sa_dernier_mvt=@date_v " +
                    " where sa_stock=@stock and sa_art=@art and sa_ref is null " +
                    " else insert into stock_article (sa_art,sa_stock,sa_qte,sa_dernier_mvt ) " +
                    " values (@art,@stock,-@qte,@date_v )";

                // Reduces the stock value by quantity times unit cost, only for managed articles.
                string st_art = "update article set " +
                    " art_valeur_stk=art_valeur_stk-@qte*art_pruht " +
                    " where art_id=@art and art_code_gestion<>'N'";
                // Reduces the quantity and value of every stock position of the article dated on
                // or after the delivery date.
                string st_position_stock = " update position_stock set " +
                    " ps_qte=ps_qte-@qte,ps_valeur=ps_valeur-@qte*(select art_pruht from article where art_id=@art) " +
                    " where ps_art=@art and ps_date>=@blv_date and ps_stock=@stock";
                //valeurs possibles pour le ref
                //facture
                //ticket
                // numero livraison
                // mois jour heure seconde

                string refe = (date.Year - 2000).ToString();
                // Entry reference: the invoice number, else the delivery-note number, else the
                // last 10 digits of the ticket, else a date and time code.
                if (facNum > 0)
                {
                    refe = facNum.ToString();
                }
                else if (num_bl > 0)
                {
                    refe = num_bl.ToString();
                }
                else if (ticketNum > 0)
                {
                    //seulement 10 derniers caracters
                    string _tk = ticketNum.ToString();
                    // Ticket 123456789012 gives "3456789012".
                    if (_tk.Length > 10)
                    {
                        _tk = _tk.Substring(_tk.Length - 10, 10);
                    }
                    refe = _tk;
                }
                else
                {
                    //on met jour + mois + heure + seconde
                    if (date.Month.ToString().Length < 2)
                    {
                        // Month and day are padded to two digits: March 7 gives "0307".
                        refe = refe + "0" + date.Month.ToString();

                    }
                    else
                    {
                        refe = refe + date.Month.ToString();
                    }
                    if (date.Day.ToString().Length < 2)
                    {
                        refe = refe + "0" + date.Day.ToString();

                    }
                    else
                    {
                        refe = refe + date.Day.ToString();
                    }
                    // Then the first digit of the hour and of the minute: 14:25 adds "1" and "2".
                    refe = refe + DateTime.Now.Hour.ToString().Substring(0, 1);
                    refe = refe + DateTime.Now.Minute.ToString().Substring(0, 1);
                }
                // Placeholders for the accounting statements; date_ecr follows the invoice-date
                // choice.
                await Ajouterparam(dialogService, params_sql, "intitule", null);

                // une variable 
                if (factureLibre || datefactureLibre) { await Ajouterparam(dialogService, params_sql, "date_ecr", _date_liv.Date); } else { await Ajouterparam(dialogService, params_sql, "date_ecr", date.Date); }
                //calcul compta
                int ecag = await EcritureComptable.Calculer_num_ecriture_Ec_ag(dataService, dialogService);
                // journal, account, label, amount and side are set per entry below.
                await Ajouterparam(dialogService, params_sql, "journal", null);
                await Ajouterparam(dialogService, params_sql, "code_ana", null);
                await Ajouterparam(dialogService, params_sql, "num_cpt", null);
                await Ajouterparam(dialogService, params_sql, "libelle", null);
                // The same reference is used for every entry of this sale.
                await Ajouterparam(dialogService, params_sql, "ref", refe);
                await Ajouterparam(dialogService, params_sql, "montant", null);
                await Ajouterparam(dialogService, params_sql, "deb_cred", null);
                await Ajouterparam(dialogService, params_sql, "agent", util);
                await Ajouterparam(dialogService, params_sql, "date_agent", DateTime.Now);
                await Ajouterparam(dialogService, params_sql, "ec_ag", ecag);
                await Ajouterparam(dialogService, params_sql, "ec_date_valid", DateTime.Now);

                // The customer is only set for customer sales.
                if (num_cli > 0)
                {
                    await Ajouterparam(dialogService, params_sql, "client", num_cli);
                }
                else
                {
                    await Ajouterparam(dialogService, params_sql, "client", null);
                }
                // Stock moved: the default sale stock, or the caller's stock when positive.
                await Ajouterparam(dialogService, params_sql, "stock", stockVenteId);
                if (stockAff > 0)
                {
                    params_sql["stock"] = stockAff;
                }

                await Ajouterparam(dialogService, params_sql, "valeur", null);
                await Ajouterparam(dialogService, params_sql, "qte", null);
                await Ajouterparam(dialogService, params_sql, "date_v", date);
                await Ajouterparam(dialogService, params_sql, "art", null);
                //cumul ht et tva pour les comptes de stock

                decimal reste = 0;
                // Despite its name, tva sums the HT amounts credited to product accounts. reste
                // sums the TVA to post to collected TVA.
                decimal tva = 0;
                // ht sums the discount HT amounts debited below.
                decimal ht = 0;
                // mat keeps the last charge post seen on a cash line with an imput between
                // 60,000,000 and 69,999,999. A non-zero value routes the counterpart entry there.
                int mat = 0;

                //taux de tva suivant Famille pour les comptes 707

                num_doc = 0;
                // Groups the other lines by "family_code" to their TTC sum, giving one product
                // entry per family and rate.
                Hashtable tab_fam_tva = new Hashtable();
                // Lines reach this loop as they are after any gift-family swap.
                foreach (Class_ligne_vente det_lignes in tab_lignes)
                {
                    // Null lines and lines with art_id 0 or less are left out of the accounting.
                    if (det_lignes == null || det_lignes.art_id <= 0) continue;
                    // num_doc numbers the counted lines; it suffixes labels so identical labels on
                    // one sale differ.
                    num_doc++;
                    string stsave = stsql;
                    DataTable table = new DataTable();
                    //execution dans loops


                    //recuperation du prix unitaire de l'article
                    //article palette on gere comme un article normal mais on fait un encaiss diff pour chaque article du pack

                    stsql = stsave;
                    // The stock moves run only when vente_modif_stock is set.
                    if (vente_modif_stock)
                    {
                        // The article must be in the cached list.
                        Article artlot = Article.Liste_articles_static.Where(x => x.Art_id == det_lignes.art_id).First();
                        // Articles with code "N" are not managed and keep their stock.
                        if (artlot.Art_code_gestion.ToUpper() != "N")
                        {
                            params_sql["qte"] = (det_lignes.qte);
                            params_sql["art"] = det_lignes.art_id;

                            //essai direct dans la requette de mise a jour 


                            stsql = st_art;
                            // The value update reports the affected rows; stock and position
                            // updates follow only when the article row matched.
                            int rqt_update = await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                            // 0 affected rows skips the quantity updates too.
                            if (rqt_update > 0)
                            {
                                stsql = st_stock;
                                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

                                stsql = st_position_stock;
                                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                            }

                        }
                    }

                    /// on traite lecompte 4 pour cliens seulement et le compte de ventes 7 pour tous
                    //pour les comptes 70 par famille on en tient pas compte des id d'agences
                    // c'est sur les comptes 4 400 que l'on envoit les id d'agences xomme separation 401 par exemple pour agence 01
                    //la separation est celle envoyée par le systeme

                    params_sql["journal"] = "VE";
                    // Sale journal "VE" unless the agency has its own.
                    if (agence_journal_vente.Trim().Length > 0)
                    {
                        params_sql["journal"] = agence_journal_vente.Trim();
                    }
                    // A positive HT is a credit; zero or negative HT is a debit of the opposite
                    // amount.
                    if (det_lignes.ht > 0)
                    {
                        params_sql["deb_cred"] = "C";
                        params_sql["montant"] = det_lignes.ht;
                    }
                    else
                    {
                        params_sql["deb_cred"] = "D";
                        params_sql["montant"] = -det_lignes.ht;
                    }
                    string intitule;
                    intitule = "";
                    string lib = det_lignes.lib;
                    if (lib.Length > 27)
                        lib = lib.Substring(0, 27);

                    // Suffix counter from this loop.
                    lib = lib + num_doc.ToString();

                    // Used by both the line entry and its retry.
                    params_sql["libelle"] = lib;

                    ///si les tickets ne sont pas edités en compte avec le n° de cli on n'enregistre pas les ecritures : regroupement des ventes comptants en fin de journée si cli=0

                    if (num_cli <= 0 && det_lignes.imput > 0 && det_lignes.imput >= 60000000 && det_lignes.imput < 70000000)
                    {
                        // Cash lines with such an imput are posted line by line on their own
                        // account instead of being grouped by family.
                        tva += det_lignes.ht;

                        /// est ce dans charges sur achats 455 ?
                        int postecharge = Stocks.Articles.Famille.Liste_familles_static.Where(x => x.Fam_id == det_lignes.famille).First().Fam_poste_charge.Value;
                        // The last such charge post wins if several lines have one.
                        mat = postecharge;
                        // TVA joins the collected total only for charge posts between 45,500,000
                        // and 45,599,999.
                        if (postecharge >= 45500000 && postecharge < 45600000)
                            reste += det_lignes.tva;

                        // Account = article TVA code * 10 + imput (+ agency id). Code 2 on imput
                        // 60710000 gives 60710020.
                        params_sql["num_cpt"] = (Stocks.Articles.Article.Liste_articles_static.Where(x => x.Art_id == det_lignes.art_id).First().Art_tva * 10) + det_lignes.imput;
                        // With an agency id, it is also added: 60710020 + 5 = 60710025.
                        if (agence_id_ecriture > 0)
                        {
                            params_sql["num_cpt"] = (Stocks.Articles.Article.Liste_articles_static.Where(x => x.Art_id == det_lignes.art_id).First().Art_tva * 10) + det_lignes.imput + agence_id_ecriture;
                        }

                        // Account title is the family label, followed by the agency label when one
                        // is set.
                        intitule = Stocks.Articles.Famille.Liste_familles_static.Where(x => x.Fam_id == det_lignes.famille).First().Fam_libelle ;
                        //voir le cas d'agence avec l'id d'agence ecriture
                        if (agence_libelle_ecriture.Trim().Length > 0)
                        {
                            intitule = Stocks.Articles.Famille.Liste_familles_static.Where(x => x.Fam_id == det_lignes.famille).First().Fam_libelle  + " " + agence_libelle_ecriture;
                        }
                        // Title used only if the account is created.
                        params_sql["intitule"] = intitule;

                        // The account is created if missing before the entry is written.
                        stsql = st_plan;
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                        stsql = st_ec;

                        // A duplicate-key error gets one retry with a new label; any other error
                        // rolls back.
                        int nbrqt = 0;
                        try
                        {
                            // First try with the counter label.
                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                        }
                        catch (Exception e)
                        {
                            nbrqt++;
                            // The error text is matched on "UNIQ" to tell a unique-key violation
                            // apart.
                            if (e.ToString().ToUpper().Contains("UNIQ"))
                            {
                                //cle unique reessayons
                                if (lib.Length > 27)
                                {
                                    lib = lib.Substring(0, 27);
                                }
                                // The retry label adds three digits from the current minute and
                                // second: minute 12 and second 34 give "123".
                                lib = lib + (DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString()).Substring(0, 3);
                                params_sql["libelle"] = lib;

                                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                            }
                            else
                            {
                                // Any other error rolls back and returns failure.
                                dataService.RollbackTransaction();
                                await ClassErreur.AfficheErreur(dialogService, "Erreur", e.ToString(), false, true);
                                return (false, System.DateTime.Now, -1, -1, -1, -1);
                            }
                        }

                    }

                    else
                    {


                        // Key "family_code": family 15 with TVA code 2 gives "15_2", and lines
                        // sharing it add their TTC.
                        string comptatva = (det_lignes.famille.ToString()) + "_" + det_lignes.ctva.ToString();

                        // Sums TTC per key.
                        if (tab_fam_tva.ContainsKey(comptatva))
                        {
                            tab_fam_tva[comptatva] = (Decimal)(tab_fam_tva[comptatva]) + det_lignes.ht + det_lignes.tva;
                        }
                        else
                        {
                            tab_fam_tva.Add(comptatva, det_lignes.ht + det_lignes.tva);
                        }
                    }
                }
                //escompte comptable par plusieurs pour compte ventes 707
                decimal rapport = 0;
                // rapport sums the discount TVA over all groups, and escompteht holds the current
                // group's discount HT.
                decimal escompteht = 0;
                await Ajouterparam(dialogService, params_sql, "ef_taux", null);
                await Ajouterparam(dialogService, params_sql, "ef_escompte", null);
                await Ajouterparam(dialogService, params_sql, "ef_tva", null);
                // Puts the invoice number back on fv_fac_num for the discount rows; it is 0 for
                // sales without an immediate invoice.
                await Ajouterparam(dialogService, params_sql, "fv_fac_num", facNum);
                // Group keys from the Hashtable come in no set order.
                foreach (string stv in tab_fam_tva.Keys)
                {
                    // Group TTC from the Hashtable, unboxed to decimal.
                    decimal ttcFamille = (decimal)tab_fam_tva[stv];
                    // The key splits back into family and TVA code.
                    string famsf = stv.Split('_')[0];
                    string tvasf = stv.Split('_')[1];
                    // The code must exist in the cached TVA list.
                    Tva tva_taux_c = Tva.Liste_tva_static.Where(x => x.Tva_id == Convert.ToInt32(tvasf)).First();
                    // "NP" labels count as rate 0 for the HT split.
                    decimal tva_taux_c1 = tva_taux_c.Tva_libelle.ToUpper().Contains("NP") ? 0 : tva_taux_c.Tva_taux;
                    // HT = round(TTC / (1 + rate/100), 2): 12.00 at 20% gives 10.00.
                    decimal ht1 = Math.Round(ttcFamille / (1 + tva_taux_c1 / 100), 2, MidpointRounding.AwayFromZero);
                    // TVA is TTC minus HT, 2.00 here, so the split always adds back to TTC.
                    decimal tvas1 = ttcFamille - ht1;

                    reste = reste + tvas1;  // reste correspond a la TVA dans le cas ou la catalogue passe pas une ecriture comptable
                    tva += ht1; // tva correspond aux articles avec imputation différente de 60
                    // The family supplies the product post and label.
                    Stocks.Articles.Famille famtaux = Stocks.Articles.Famille.Liste_familles_static.Where(x => x.Fam_id == Convert.ToInt32(famsf)).First();
                    // Account = family product post + TVA code * 10 (+ agency id): post 70000000
                    // with code 2 gives 70000020.
                    params_sql["num_cpt"] = famtaux.Fam_poste_produit + (Convert.ToInt32(tvasf) * 10);
                    if (agence_id_ecriture > 0)
                    {
                        params_sql["num_cpt"] = famtaux.Fam_poste_produit + (Convert.ToInt32(tvasf) * 10) + agence_id_ecriture;
                    }

                    // Title: family label cut to 25 characters plus the TVA label; with an agency
                    // label, 20 characters plus the TVA and agency labels.
                    string intitule = famtaux.Fam_libelle;
                    if (intitule.Length > 25)
                    {
                        intitule = intitule.Substring(0, 25);
                    }
                    intitule = intitule + " " + tva_taux_c.Tva_libelle;
                    //on met l id d'agence si plusieurs agences sinon l'ecriture est louse
                    if (agence_libelle_ecriture.Trim().Length > 0)
                    {
                        // The shorter cut leaves room for the agency label.
                        intitule = famtaux.Fam_libelle;
                        if (intitule.Length > 20)
                        {
                            intitule = intitule.Substring(0, 20);
                        }
                        intitule = intitule + " " + tva_taux_c.Tva_libelle + " " + agence_libelle_ecriture;
                    }
                    params_sql["intitule"] = intitule;
                    // Account created if missing.
                    stsql = st_plan;
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    stsql = st_ec;
                    // The entry label is the title.
                    params_sql["libelle"] = intitule;
                    // Credit for positive HT, debit of the opposite otherwise.
                    if (ht1 > 0)
                    {
                        params_sql["deb_cred"] = "C";
                        params_sql["montant"] = ht1;
                    }
                    else
                    {
                        params_sql["deb_cred"] = "D";
                        params_sql["montant"] = -ht1;
                    }
                    // Same duplicate-label retry as the line entries.
                    int nbrqt = 0;
                    try
                    {
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    }
                    catch (Exception e)
                    {
                        nbrqt++;
                        // Only unique-key errors are retried.
                        if (e.ToString().ToUpper().Contains("UNIQ"))
                        {
                            //cle unique reessayons
                            if (intitule.Length > 27)
                            {
                                intitule = intitule.Substring(0, 27);
                            }
                            intitule = intitule + (DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString()).Substring(0, 3);
                            params_sql["libelle"] = intitule;

                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                        }
                        else
                        {
                            dataService.RollbackTransaction();
                            await ClassErreur.AfficheErreur(dialogService, "Erreur", e.ToString(), false, true);
                            return (false, System.DateTime.Now, -1, -1, -1, -1);
                        }
                    }

                    //on multiplie par 10 juste pour donner un taux par taux de tva
                    //// on met ht car c'est le total qui va en 44566 de facture et pas le ttc
                    //taux d'escompte proratisé par le degrès tva
                    if (tauxEscompte > 0)
                    {
                        // Discount per group is its HT times the rate: 10.00 at 2% gives 0.20,
                        // debited on 66500000 + code * 10.
                        escompteht = Math.Round((ht1) * (tauxEscompte / 100), 2, MidpointRounding.AwayFromZero);
                        ht = ht + escompteht;
                        // Discount account for code 2 is 66500020.
                        params_sql["num_cpt"] = Convert.ToInt32(66500000) + (Convert.ToInt32(tvasf) * 10);
                        intitule = "Escompte " + tva_taux_c.Tva_libelle;
                        params_sql["intitule"] = intitule;
                        stsql = st_plan;
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                        stsql = st_ec;
                        intitule = intitule + " " + famtaux.Fam_libelle;
                        if (intitule.Length > 30) { intitule = intitule.Substring(0, 30); }
                        params_sql["libelle"] = intitule;
                        // A positive discount is a debit; a negative one becomes a credit.
                        if (escompteht > 0)
                        {
                            params_sql["deb_cred"] = "D";
                            params_sql["montant"] = escompteht;// en dernier on soustrait a ttc le montant de l'escompte correspondant
                        }
                        else
                        {
                            params_sql["deb_cred"] = "C";
                            params_sql["montant"] = -escompteht;// en dernier on soustrait a ttc le montant de l'escompte correspondant
                        }



                        //pour la facture de vente a credit
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                        //insertion dans tab_escompte pour le calcul ulterieur des ventes en casisse
                        stsql = "insert into escompte_facture(ef_fac,ef_taux,ef_escompte,ef_tva) " +
                            " values (@fv_fac_num,@ef_taux,@ef_escompte,@ef_tva) ";
                        // escompte_facture keeps, per invoice and TVA code, the discount HT and
                        // the discount TVA.
                        params_sql["ef_taux"] = Convert.ToInt32(tvasf);
                        // Discount TVA: 2.00 at 2% gives 0.04.
                        decimal escompteTva = Math.Round((tvas1) * (tauxEscompte / 100), 2, MidpointRounding.AwayFromZero);
                        // rapport sums the discount TVA of all groups for the correction entry.
                        rapport = rapport + escompteTva;
                        params_sql["ef_escompte"] = escompteht;
                        params_sql["ef_tva"] = escompteTva;
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));



                    }
                }


                // Collected TVA goes to 44571000, titled "TVA COLLECTEE", as a credit, or as a
                // debit for a negative total.
                if (reste != 0)
                {
                    //mise a jour taux tva
                    params_sql["intitule"] = "TVA COLLECTEE";
                    // Account fixed for collected TVA.
                    params_sql["num_cpt"] = 44571000;
                    if (reste > 0)
                    {
                        params_sql["montant"] = reste;
                        params_sql["deb_cred"] = "C";
                    }
                    else
                    {
                        params_sql["montant"] = -reste;
                        params_sql["deb_cred"] = "D";
                    }

                    // Cash sales without a document add the time to the label.
                    if (facNum > 0 || num_bl > 0)
                    {
                        params_sql["libelle"] = "TVA VENTES ";
                    }
                    else
                    {
                        params_sql["libelle"] = "TVA VENTES " + date.ToLongTimeString();
                    }

                    stsql = st_plan;
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    stsql = st_ec;

                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

                    //on fait le diff du calcul precedent dans lequel on mettait TVA + escompte avec celui ci ou l'on met TVA TVAescompte et escompte TVAescompte
                    //pour avoir l'ecriture juste au centimes près
                    if (tauxEscompte > 0 && rapport != 0)
                    {
                        // With a discount, the summed discount TVA is debited on the same TVA
                        // account, so 2.00 of TVA with 0.04 of discount nets to 1.96.
                        stsql = st_ec;
                        params_sql["libelle"] = "Escompte " + tauxEscompte.ToString() + "%";
                        // Positive discount TVA is a debit; negative becomes a credit.
                        if (rapport > 0)
                        {
                            params_sql["montant"] = rapport;
                            params_sql["deb_cred"] = "D";
                        }
                        else
                        {
                            params_sql["montant"] = -rapport;
                            params_sql["deb_cred"] = "C";
                        }
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));


                    }


                }


                //clients page clients
                if (reste + tva > 0)//on rajoute a tva 44tva le reste calculé par la difference livraison et calcul
                {

                    // Counterpart = HT + TVA - discount HT - discount TVA, usually a debit: 10.00
                    // + 2.00 - 0.20 - 0.04 gives 11.76.
                    params_sql["deb_cred"] = "D";
                    // The same formula serves the credit side with its sign flipped.
                    params_sql["montant"] = (tva + reste - ht - rapport);
                }
                else
                {

                    params_sql["deb_cred"] = "C";
                    params_sql["montant"] = -(tva + reste - ht - rapport);
                }
                // Cash sales post the counterpart to the kept charge post when there is one, else
                // to 41030000, titled "CLIENTS COMPTANT".
                if (num_cli <= 0)
                {
                    // mat is non-zero only after a cash line with an imput between 60,000,000 and
                    // 69,999,999.
                    if (mat > 0)
                    {
                        // Posted on that charge post under a company-account label.
                        params_sql["num_cpt"] = mat;
                        params_sql["libelle"] = "COMPTE SOCIETE DU " + date.ToShortDateString();
                        stsql = st_ec;

                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

                    }
                    else
                    {
                        // The label carries the sale time.
                        params_sql["libelle"] = "VENTES DU " + date.ToLongTimeString();
                        params_sql["intitule"] = "CLIENTS COMPTANT";
                        // Account used for cash sales without a charge post.
                        params_sql["num_cpt"] = 41030000;
                        stsql = st_plan;
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                        stsql = st_ec;
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    }

                }
                else
                {
                    /// selon les cas on met 401 ou le cli en tiers ainsi que son numero
                    //si facture au niveau des caisse
                    string lib1 = "VENTES " + _divers + " du " + date.ToLongTimeString();
                    // Credit sales post to the centralising client account. The label uses the
                    // divers text, or the customer name when divers is blank, cut to 30
                    // characters.
                    if (_divers.Trim().Length == 0 && num_cli > 0)
                    {
                        lib1 = "VENTES " + cli_nom + " " + date.ToLongTimeString();
                    }
                    // 30-character limit kept on labels.
                    if (lib1.Length > 30)
                        lib1 = lib1.Substring(0, 30);

                    params_sql["libelle"] = lib1;
                    params_sql["intitule"] = "CLIENTS CREDIT";
                    // Centralising client account from the settings, titled "CLIENTS CREDIT".
                    params_sql["num_cpt"] = Parametrage.Poste_client_centralisateur;
                    stsql = st_plan;
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                    stsql = st_ec;
                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

                }

                // An immediate invoice also writes the same counterpart to the customer ledger.
                if (facturer && facNum > 0)
                {
                    // Same amount and side as the counterpart just posted.
                    if (tva + reste > 0)//on rajoute a tva 44tva le reste calculé par la difference livraison et calcul
                    {

                        params_sql["deb_cred"] = "D";
                        params_sql["montant"] = (tva + reste - ht - rapport);
                    }
                    else
                    {

                        params_sql["deb_cred"] = "C";
                        params_sql["montant"] = -(tva + reste - ht - rapport);
                    }

                    // The customer ledger needs the customer id.
                    params_sql["client"] = num_cli;

                    // Customer ledger insert.
                    stsql = st_ec_cli;
                    string libfac = "FAC " + _divers;
                    if (_divers.Trim().Length == 0 && num_cli > 0)
                    {
                        libfac = "FAC " + cli_nom;
                    }
                    if (libfac.Length > 30) { libfac = libfac.Substring(0, 30); }
                    params_sql["libelle"] = libfac;

                    await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                }

                //encaissement plan comptables
                //traitement par code mode encaiss reglement
                if (tab_regl != null)
                {
                    //journal caisse
                    params_sql["journal"] = "CA";
                    if (agence_journal_caisse.Trim().Length > 0)
                    {
                        params_sql["journal"] = agence_journal_caisse.Trim();
                    }
                    // Each payment is posted twice: on the payment mode's account and, reversed,
                    // on the client side.
                    params_sql["deb_cred"] = "D";
                    decimal total_montant = 0;
                    int nbLigne = 0;
                    string strlib = "";
                    // One pair of entries per payment, in list order.
                    foreach (Reglement reg in tab_regl)
                    {
                        nbLigne++;
                        strlib = reg.libelle;
                        // Net payment: 20.00 with 4.50 returned gives 15.50.
                        decimal montant = reg.montant - reg.a_rendre;
                        total_montant = total_montant + montant;
                        string strlib1 = "REGLT " + _divers;

                        if (_divers.Trim().Length == 0 && num_cli > 0)
                        {
                            strlib1 = "REGLT" + cli_nom;
                        }
                        if (strlib1.Length > 30) { strlib1 = strlib1.Substring(0, 30); }
                        params_sql["libelle"] = strlib1;



                        // The mode must be in the cached list; its account receives the payment.
                        ModeReglement mdr = ModeReglement.Liste_mode_reglement_static.Where(x => x.Mr_id == reg.mode).First();
                        // Payment side: positive is a debit on the mode's account.
                        params_sql["num_cpt"] = mdr.Mr_poste;
                        if (montant > 0)
                        {
                            params_sql["montant"] = montant;
                            params_sql["deb_cred"] = "D";
                        }
                        else
                        {
                            params_sql["montant"] = -montant;
                            params_sql["deb_cred"] = "C";
                        }
                        stsql = st_ec;

                        // First entry of the pair.
                        await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                        //on fait la meme chose dans les valeurs inverses pour eviter le -
                        if (montant > 0)
                        {
                            // Mirror entry: 15.50 debited on the mode's account is credited on the
                            // client account.
                            params_sql["deb_cred"] = "C";
                            params_sql["montant"] = montant;
                        }
                        else
                        {
                            params_sql["deb_cred"] = "D";

                            params_sql["montant"] = -montant;
                        }

       
                        // Label adds the payment's own label; cut to 30 characters.
                        string strlib2 = "REGLT " + _divers + " " + strlib;
                        if (_divers.Trim().Length == 0 && num_cli > 0)
                        {
                            strlib2 = "REGLT " + cli_nom + " " + strlib;
                        }
                        if (strlib2.Length > 30) { strlib2 = strlib2.Substring(0, 30); }
                        params_sql["libelle"] = strlib2;
                        // Cash sales take the counterpart on 41030000.
                        if (num_cli <= 0)
                        {

                            // Same account as the cash sales counterpart, so the two balance.
                            params_sql["num_cpt"] = 41030000;

                            stsql = st_ec;

                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                        }
                        else
                        {
                            /// selon les cas on met 401 ou le cli en tiers ainsi que son numero
                            //si facture au niveau des caisse
                            params_sql["num_cpt"] = Parametrage.Poste_client_centralisateur;
                            // Credit sales post to the centralising account and also to the
                            // customer ledger.
                            stsql = st_ec;

                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
                            // The ledger row carries a shorter "REGLT" label.
                            params_sql["libelle"] = "REGLT " + strlib;
                            stsql = st_ec_cli;

                            // Ledger row with the customer id bound earlier.
                            await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));

                        }

                    }
                }

            }

            // Reset at the end.
            kdoAleatoire = false;
            // Copy of the degraded flag taken at the end of the sale.
            bool hors_base_locale = estDegrade;

            //mise a jour compteurs : de ticket et de vente a la fin pour ne pas bloquer les autres postes
            st_err = "mise a jour compteur ticket et vente";
            // Stores the last ticket number and signature and the last sale id and signature for
            // this post. These values seed the next sale's numbering and signature chains.
            stsql = " update compteur set c_num_ticket=@ticket,c_signature_ticket=@t_signature " +
                "  , c_num_vente=@v_id_seq   , c_signature_vente=@v_signature " +
                "  where  c_poste=@v_poste ";
            // Last write in the transaction, after every row of the sale.
            await dataService.ExecuteAsync(stsql, params_sql,(dataService.m_currentTransaction));

            // Either the movement counter or the payment counter is updated, whichever chain this
            // sale used.
            if (encaiss)
            {
                st_err = "mise ajour compteur encaiss";
                stsql = " update compteur set c_num_encaissement=@mc_id_seq " +
                    ", c_signature_encaissement=@mc_signature " +
                    "  where  c_poste=@v_poste ";
               // Last movement id and signature.
               await dataService.ExecuteAsync(stsql, params_sql,(dataService.m_currentTransaction));
            }
            else if (regl)
            {
                st_err = "mise ajour compteur reglement";
                // Last payment id and signature.
                stsql = " update compteur set c_num_reglement=@regl_id_seq " +
                    ", c_signature_reglement=@regl_signature " +
                    "  where  c_poste=@v_poste ";
                await dataService.ExecuteAsync(stsql, params_sql, (dataService.m_currentTransaction));
            }

            //a la fin dans dagetable , pour pouvoir repasser en bd si ca repasse
            if (dataServiceDegrade != null && hors_base_locale == false)
            {
                // Copies the same counters into the degraded base outside the transaction, so
                // offline posts continue the same sequences.
                st_err = "mise a jour compteur degradé";
                stsql = " update compteur set c_num_ticket=@ticket,c_signature_ticket=@t_signature " +
                "  , c_num_vente=@v_id_seq   , c_signature_vente=@v_signature " +
                "  where  c_poste=@v_poste ";
                // The copy adds the payment or movement counter when that chain advanced.
                if (regl && reglId > 0)
                {
                    stsql = " update compteur set c_num_ticket=@ticket,c_signature_ticket=@t_signature " +
                    "  , c_num_vente=@v_id_seq   , c_signature_vente=@v_signature " +
                     "  ,c_num_reglement=@regl_id_seq, c_signature_reglement=@regl_signature " +
                    "  where  c_poste=@v_poste ";
                }
                else if (encaiss && mvtId > 0)
                {
                    stsql = " update compteur set c_num_ticket=@ticket,c_signature_ticket=@t_signature " +
                    "  , c_num_vente=@v_id_seq   , c_signature_vente=@v_signature " +
                     "  ,c_num_encaissement=@mc_id_seq, c_signature_encaissement=@mc_signature  " +
                    "  where  c_poste=@v_poste ";
                }
                // Runs on the degraded data service without a transaction.
                await dataServiceDegrade.ExecuteAsync(stsql, params_sql);
            }











            // Committed here only when this method opened the transaction.
            if (OpenAndClose)
            {
                dataService.CommitTransaction();
            }

            // facNum is 0 unless the sale was invoiced at once; blNum is the note created or the
            // caller's number.
            return (true, date, facNum, blNum, ticketNum, fac_id);
        }
        catch (Exception err)
        {
            // Any exception rolls back everything written inside the transaction.
            dataService.RollbackTransaction();
            // An arithmetic-overflow error from the database, matched by its text, gets a
            // friendlier message about amounts or quantities that are too large.
            if (err.ToString().Contains("erreur de dépassement arithmétique"))
            {
                mess_erreur = "Enregistrement annulé ! Vous ne pouvez pas enregistrer un aussi gros montant ou quantité !";
                if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "Enregistrement annulé ! Vous ne pouvez pas enregistrer un aussi gros montant ou quantité !\n" + st_err + "\n"  + err.ToString(), false, true); }
            }
            else
            {
                // st_err names the step that failed.
                await ClassErreur.AfficheErreur(dialogService, "Enregistrement des ventes annulées :", st_err + "\n" + err.ToString(), false, true);
            }

            // Same failure tuple as every other exit.
            return (false, System.DateTime.Now, -1, -1, -1, -1);
        }


    }

    /// <summary>
    /// Sets a key or adds it, so a statement can bind a parameter whether or not an earlier step
    /// created it. Any exception is only shown, not rethrown.
    /// </summary>
    private static async Task Ajouterparam(IDialogService dialogService,
    Dictionary<string, object> paramsql, string key, object value)
    {
        try
        {
            // An existing key is overwritten rather than duplicated.
            if (paramsql.ContainsKey(key))
            {
                paramsql[key] = value;
                return;
            }
            // A new key is added with its value.
            paramsql.Add(key, value);
        }
        catch (Exception err)
        {

            // Reports the failure in a dialog and returns without rethrowing.
            await ClassErreur.AfficheErreur(dialogService, "Erreur ajoutparam ", err.ToString(), false, true);
        }

    }

    /// <summary>
    /// Writes a delivery note and returns its number. A computed number is post digits + last year
    /// digit + 3-digit day of year + 4-digit tenth of the seconds of the day. Post 2, year digit 4,
    /// day 45 at 10:00 give 2 + 4 + 045 + 3600 = 240453600. Numbers from posts 21 and up can exceed
    /// int range and fail.
    /// </summary>
    private static async Task<(bool,int numblRet)> Creer_bl(IDataService dataService, IDialogService dialogService, long cli, int numBL, int numPoste, int stockAff, int stockVenteId, int util, bool numBlLibre, string ref_bon, System.DateTime date)
    {
        string st_err = "";
        // -1 until computed, and the value returned on failure.
        int numblu = -1;
        try
        {
            //on creer un numero de bl , a ecrire ds Compteur plus tard

            string dt_l = date.Year.ToString().Substring(3, 1);
            // Day of year, padded to three digits: 45 gives "045".
            string dt_ll = date.DayOfYear.ToString();
            // Pads to three digits.
            while (dt_ll.Length < 3)
            {
                dt_ll = "0" + dt_ll;
            }
            // Seconds since midnight divided by 10 and rounded: 36000 seconds gives 3600, and the
            // maximum is 8640.
            string dt_lll = Math.Round(date.TimeOfDay.TotalSeconds / 10, 0, MidpointRounding.AwayFromZero).ToString();
            while (dt_lll.Length < 4)
            {
                dt_lll = "0" + dt_lll;
            }

            st_err = "num bl = numposte:" + numPoste.ToString() + "dat:" + dt_l + "dat1:" + dt_ll + "dat2:" + dt_lll;
            // Convert.ToInt32 throws when the concatenation exceeds int range, which ends in
            // (false, -1).
            numblu = Convert.ToInt32(numPoste.ToString() + dt_l + dt_ll + dt_lll);
            
            // With a typed number required, a missing number fails with the given value returned.
            if (numBlLibre)
            {
                // 0 or less is refused.
                if (numBL <= 0)
                {
                    mess_erreur = "N° de BL non entré ! Vente annulée !";
                    if (AfficheMessageBox) { await ClassErreur.AfficheErreur(dialogService, "Erreur", "N° de BL non entré ! Vente annulée !", false, true); }
                    return (false, numBL);

                }
                else
                {
                    numblu = numBL;
                }
            }
            // A given number is also used when typing is not required.
            if (!numBlLibre && numBL>0)
            {
                numblu = numBL;

            }



            // The note is written with no invoice number; the invoice path links it afterwards.
            string stsql = "insert into bon_liv_vente ( blv_id," +
                "blv_date,blv_cli,blv_fac,blv_util,blv_date_valid, " +
                "blv_type,blv_poste,blv_stock,blv_vendeur,blv_ref_bon)" +
                " values (@v_bl,@blv_date,@cli,@fv_fac_num,@v_util, " +
                "@v_date,@fv_type,@v_poste,@stock,@fv_vendeur,@blv_ref_bon) ";
            // A separate dictionary, so this insert does not disturb the sale's parameters. The
            // stock is the caller's stock when positive, else the sale stock.
            Dictionary<string, object> paramo = new Dictionary<string, object>
            {
                {"cli",cli },
                {"blv_ref_bon",ref_bon },
                { "fv_fac", null },
                {"fv_type",""},
                {"stock", stockAff>0?stockAff:stockVenteId},
                {"fv_fac_num",null},
                {"v_bl",numblu},
                {"blv_date",date},
                {"v_date",date},
                {"v_util",util},
                {"v_poste",numPoste},
                {"fv_vendeur",null},

            };
            st_err = "insert blv :  cli : " + cli.ToString() + " bl:" + numblu.ToString();
            // Runs without the transaction, on its own parameters. The BL dates come from the
            // date passed in; the seller is left empty.
            await dataService.ExecuteAsync(stsql, paramo);
            // Success returns the number used, typed or computed.
            return (true,numblu);

        }
        catch (Exception err)
        {
            // Shows the step and error.
            await ClassErreur.AfficheErreur(dialogService, "Erreur", st_err + "\n" + err.ToString(), false, true);
            numblu = 0;
            if (debug)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", "creerbl erreur = " + numblu.ToString(), false, true);
            }
            // Failure always returns -1, whatever number was reached.
            return (false, -1);
        }
        
    }
}
