/*
 * Loads cash-register movement rows from mvt_caisse with Dapper through IDataService, either for
 * one register or for bank deposits over a period, and turns their codes into readable labels.
 * Both loaders run their query, then pass each row's code, payment mode and account field to
 * RetourneLibelleMvt. The three labels it returns fill Lib_code and may replace Mode_libel and
 * Lib_imput_cpt. For transfers and deposits that lookup queries the chart of accounts, and the
 * rows are processed one after another. Failures are shown in a dialog through ClassErreur and
 * reach the caller as null.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;


namespace BraleZo.Siteweb.Classe.Caisses
{
    /// <summary>
    /// Display row for one movement: the mvt_caisse columns, the joined user, client and
    /// payment-mode labels, and the labels computed after loading.
    /// </summary>
    public class LigneMvtCaisse
    {
        /// <summary>
        /// Returns the movements of register caisse, newest first and labelled for display. It
        /// returns an empty list when there are none, and null when the query yields null or
        /// throws.
        /// </summary>
        public static async Task<List<LigneMvtCaisse>> RecupererMtvsCaisse(int caisse,IDataService dataService, IDialogService dialogService,CancellationToken m_cancellationToken)
        {
            try
            {
                // The user join is inner, so a movement whose mc_util matches no utilisateur row
                // is dropped, while client and payment mode are left joins and may be null. Under
                // SQL Server's default null concatenation, a null first or last name makes Client
                // null. mr_id is converted to varchar so it can be compared with the text held in
                // mc_mode_p.
                string requete = @"select mc.*,mr.mr_libelle as Mode_libel,u.*   , p.pers_nom+' '+p.pers_prenom as Client from mvt_caisse as mc " +
                    " join utilisateur as u on util_id=mc_util " +
                    "  left join client_credit on cc_id=mc_client " +
                    "  left join personne as p on pers_id=cc_pers " +
                    "  left  join mode_reglement as mr on convert(varchar, mr_id)=mc_mode_p " +
                    " where mc_caisse=@caisse  order by mc_date_mvt desc ";
                

                // The register number travels as the @caisse parameter rather than inside the SQL
                // text.
                IEnumerable<LigneMvtCaisse> data = await dataService.QueryAsync<LigneMvtCaisse>(requete, m_cancellationToken ,new { caisse = caisse });
                if (data != null)
                {
                    if (data.Count() > 0)
                    {
                        foreach(LigneMvtCaisse lm in data)
                        {
                            // The client name goes before the stored label: Client 'NOM PRENOM '
                            // and label 'acompte' give 'NOM PRENOM acompte'.
                            if(! string.IsNullOrEmpty(lm.Client)) lm.Mc_libelle= lm.Client.Trim()+" "+lm.Mc_libelle;
                            (string lib_code,string reglmt, string lib_imput) = await RetourneLibelleMvt(lm.Mc_code, lm.Mc_mode_p, lm.Mc_imput_cpt,dialogService,dataService);
                            lm.Lib_code = lib_code;
                            // The joined mr_libelle is kept unless the lookup returned a payment
                            // label. That happens only for mode V under codes E and M, which gives
                            // 'VIREMENT'.
                            if (!string.IsNullOrEmpty(reglmt.Trim()))lm.Mode_libel = reglmt;
                            // Lib_imput_cpt is set only when the account lookup found an intitule,
                            // and otherwise stays null.
                            if (!string.IsNullOrEmpty(lib_imput.Trim())) lm.Lib_imput_cpt = lib_imput;
                        }
                    }
                    // The loop edits the yielded objects in place, so returning them relies on the
                    // sequence giving back the same instances when it is enumerated again.
                    return data.ToList();
                }
                else return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }

        }
        /// <summary>
        /// Maps a movement code and its payment mode to a triple (code label, payment label,
        /// account label); parts that don't apply are empty strings, never null. Code V, and codes
        /// E or M with mode V, parse mc_imput_cpt as an integer account id and fetch its intitule;
        /// a value that doesn't parse leaves the account label empty. For Z and T the label depends
        /// on the mode, and any other mode leaves it empty. An unlisted code, null included, gives
        /// 'Code mouvement inconnu : ' followed by the code.
        /// </summary>
        public static async Task<(string,string,string)> RetourneLibelleMvt(string code , string mode,string mc_imput_cpt, IDialogService dialogService, IDataService dataService)
        {
            string libimput = "";string libregl="";string libcode = "";
            try
            {
                if (code == "E")
                {
                    libcode = "Encaissement client crédit";
                    // Cheque mode replaces the general label that was set just above.
                    if (mode == "C")
                    {
                        libcode = "Chèque a verser plus tard";
                    }
                    else if (mode == "V")
                    {
                        libregl = "VIREMENT";
                        int imput_id = 0;
                        if (int.TryParse(mc_imput_cpt, out imput_id))
                        {
                            PlanComptable? plc = await PlanComptable.RecupererPlanComptableId(imput_id, dataService, dialogService);
                            if (plc != null) libimput = plc.Pc_intitule;
                        }

                    }
                }
                else if (code == "M")
                {
                    libcode = "Accompte client";
                    // Mode C keeps the acompte label unchanged.
                    if (mode == "C")
                    {
                    }
                    else if (mode == "V")
                    {
                        libregl = "VIREMENT";
                        int imput_id = 0;
                        if (int.TryParse(mc_imput_cpt, out imput_id))
                        {
                            PlanComptable? plc = await PlanComptable.RecupererPlanComptableId(imput_id, dataService, dialogService);
                            if(plc!=null) libimput = plc.Pc_intitule;
                        }

                    }
                }
                else if (code == "F")
                {
                    libcode = "Règlement fournisseur espèces";
                }


                else if (code == "C")
                {
                    libcode = "Règlement pétrolier par avoir";
                }
                else if (code == "R")
                {
                    libcode = "Retour chèque impayé";
                }
                else if (code == "B")
                {
                    libcode = "Représentation chèque impayé";
                }

                else if (code == "A")
                {
                    libcode = "Avance au personnel en espèces";
                }
                else if (code == "G")
                {
                    libcode = "Retrait point vert";
                }
                else if (code == "L")
                {
                    libcode = "Remboursement gagnant loto";
                }
                else if (code == "P")
                {
                    libcode = "Apport ou prélèvement associé en espèces";
                }
                else if (code == "J")
                {
                    libcode = "Entrées/sorties créditeur/débiteur divers";
                }
                else if (code == "V")
                {
                    libcode = "Versement en banque";
                    int imput_id = 0;
                    if (int.TryParse(mc_imput_cpt, out imput_id))
                    {
                        PlanComptable? plc = await PlanComptable.RecupererPlanComptableId(imput_id, dataService, dialogService);
                        if (plc != null) libimput = plc.Pc_intitule;
                    }

                }
                else if (code == "Z")
                {
                    // The letter form and the digit form of a mode give the same label, e.g. 'E'
                    // or '1' for cash.
                    if (mode == "E" || mode == "1")
                    {
                        libcode = "Report caisse suivante Espèces";
                    }
                    else if (mode == "C" || mode == "2")
                    {
                        libcode = "Report caisse suivante Chèques";
                    }
                    else if (mode == "X")
                    {
                        libcode = "Report chèques portefeuille non échus";
                    }
                    else if (mode == "Z")
                    {
                        libcode = "Report chèque portefeuille échu";
                    }

                }
                else if (code == "T")
                {
                    if (mode == "E" || mode == "1")
                    {
                        libcode = "Apport caisse précédente Espèces";
                    }
                    else if (mode == "C" || mode == "2")
                    {
                        libcode = "Apport caisse précédente Chèques";
                    }
                    else if (mode == "X")
                    {
                        libcode = "Apport chèques portefeuille non échus";
                    }
                    else if (mode == "Z")
                    {
                        libcode = "Apport chèque portefeuille échu";
                    }
                }
                else if (code == "X")
                {
                    libcode = "Encaissement acompte";

                }

                else if (code == "W")
                {
                    libcode = "Echange chèque portefeuille";

                }
                else if (code == "I")
                {
                    libcode = "Chèque portefeuille mise en impayé";

                }
                else if (code == "S")
                {
                    libcode = "Encaissement carte station";

                }
                else if (code == "K")
                {
                    libcode = "Encaissement chèque cadeau";

                }
                else
                {
                    libcode = "Code mouvement inconnu : " + code;

                }
                return (libcode, libregl, libimput);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                // On failure the callers receive three empty strings, so they keep the joined
                // payment label and get a blank code label.
                return ("", "", "");
            }
           
        }
        /// <summary>
        /// Returns the bank deposits (code V) of registers closed between debut and fin, both days
        /// included, newest first. Labelling and the null and empty rules are the same as in
        /// RecupererMtvsCaisse.
        /// </summary>
        public static async Task<List<LigneMvtCaisse>> RecupererVersementsBanque(DateTime debut, DateTime fin , IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                // Registers are picked by their closing time cais_fin, not by the movement date.
                string requete = @"select mc.*,mr.mr_libelle as Mode_libel,u.*   from mvt_caisse as mc " +
                    " join utilisateur as u on util_id=mc_util " +                   
                    "  left  join mode_reglement as mr on convert(varchar, mr_id)=mc_mode_p " +
                    " where mc_caisse in (select cais_id from caisse where cais_fin>=@deb and cais_fin<@fin) and mc_code='V'  order by mc_date_mvt desc ";


                // fin is moved on one day so the whole end day counts: fin of 31 March 00:00 gives
                // a bound of 1 April 00:00, which keeps a register closed on 31 March at 18:00.
                IEnumerable<LigneMvtCaisse> data = await dataService.QueryAsync<LigneMvtCaisse>(requete, m_cancellationToken, new { deb = debut , fin=fin.AddDays(1) });
                if (data != null)
                {
                    if (data.Count() > 0)
                    {
                        foreach (LigneMvtCaisse lm in data)
                        {
                            if (!string.IsNullOrEmpty(lm.Client)) lm.Mc_libelle = lm.Client.Trim() + " " + lm.Mc_libelle;
                            (string lib_code, string reglmt, string lib_imput) = await RetourneLibelleMvt(lm.Mc_code, lm.Mc_mode_p, lm.Mc_imput_cpt, dialogService, dataService);
                            lm.Lib_code = lib_code;
                            if (!string.IsNullOrEmpty(reglmt.Trim())) lm.Mode_libel = reglmt;
                            if (!string.IsNullOrEmpty(lib_imput.Trim())) lm.Lib_imput_cpt = lib_imput;
                        }
                    }
                    return data.ToList();
                }
                else return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }

        }
        public int Mc_caisse { get; set; }
        public int Mc_sous_caisse { get; set; }
        public DateTime Mc_date_mvt { get; set; }
        public int Mc_util { get; set; }
        public string Util_login { get; set; }
        public string Mc_libelle { get; set; }
        public int Mc_client { get; set; }
        public string Client { get; set; }
        public decimal Mc_montant { get; set; }
        /// <summary>
        /// Payment mode as text. The joins compare it with mr_id converted to varchar, and
        /// RetourneLibelleMvt compares it with letters or digits such as 'V', 'C' or '1'.
        /// </summary>
        public string Mc_mode_p { get; set; }
        public string Mode_libel { get; set; }
        public int Mc_ref { get; set; }
        public string Mc_code { get; set; }
        /// <summary>
        /// Filled by RetourneLibelleMvt after loading, not by the query.
        /// </summary>
        public string Lib_code { get; set; }
        /// <summary>
        /// Account id stored as text; only a value that parses as an int is looked up.
        /// </summary>
        public string? Mc_imput_cpt { get; set; }
        public string? Lib_imput_cpt { get; set; }
        public string Mc_transf { get; set; }


        public int Mc_poste { get; set; }
        public long Mc_id { get; set; }
        public int Mc_agence { get; set; }
        public long Mc_id_seq { get; set; }
        public string? Mc_signature { get; set; }
    }
}
