/*
 * Guards the saving of accounting entries with two static checks; each reports problems through
 * the dialog service and returns false rather than throwing. VerifierDate compares one date with
 * the start of an open exercice_comptable row and with three dates on the first societe row.
 * VerifierExistenceEcriture looks up, entry by entry, stored rows with the same poste, amount,
 * date and debit/credit side, and asks the user whether to go on when any exist. Each query gets
 * its own CancellationTokenSource that cancels after Constantes.m_timeOut_requete seconds.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.Net;

namespace BraleZo.Siteweb.Classe
{
    public class VerificationComptable
    {
        public static async Task<bool> VerifierDate(DateTime date,IDataService dataService, IDialogService dialogService )
        {
            try
            {
                DateTime debut_exo = Convert.ToDateTime("01/01/2050");// pour avoir une marge au cas ou il n'y aurait pas d'exo correct
                string requete;


                // Only rows with a null ec_cloture count; there is no ORDER BY, so if several are
                // open, the first row the database returns wins.
                requete = "SELECT ec_debut from exercice_comptable where ec_cloture is null ";
                CancellationTokenSource cts;

                // A fresh source for each query gives every query its full timeout window.
                cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                var resu = await dataService.QueryAsync<DateTime>(requete, cts.Token);
                List<DateTime>? liste;
                if (resu != null)
                {
                    liste = resu.ToList();
                    // When the query returns no rows, the far-future default is kept.
                    if (liste.Count > 0)
                        debut_exo = liste[0].Date;
                }

                requete = "SELECT * from societe ";
                cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                Societe? societe = null;
                var resu1 = await dataService.QueryAsync<Societe>(requete, cts.Token);

                if (resu1 != null)
                {
                    List<Societe>? listessocietes = resu1.ToList();
                    societe = listessocietes.FirstOrDefault();
                }
                if (societe is null)
                {
                    // A missing societe row counts as a refusal, so no entry passes until that row
                    // exists.
                    await dialogService.ShowMessageBox("Problème récupération société", "Problème dans la récupération des infos société dans VérificationComptable VerifierDate.", yesText: "Ok", null, null, new DialogOptions() { BackdropClick = false, CloseButton = true });
                    return false;
                }

                //date inférieure au début de la période comptable ???
                if (date < debut_exo || date <= societe.Soc_date_creation || date <= societe.Soc_verrou || date <= societe.Soc_date_situation)

                {
                    await dialogService.ShowMessageBox("Problème de date", $@"Vous ne pouvez pas enregistrer cette écriture à la date du {date.ToShortDateString()} car la date de verrouillage est supérieure à la date de votre écriture.", yesText: "Ok", null, null, new DialogOptions() { BackdropClick = false, CloseButton = true });
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return false;
            }
        }
        public static async Task<bool> VerifierExistenceEcriture(List<EcritureComptable> ecritures, IDataService dataService, IDialogService dialogService)
        {
            // Stays null until a match is found; the final check treats null and empty alike.
            List<EcritureComptable> listres = null;
            bool resu = true;
            try
            {
                string requete;
                CancellationTokenSource cts;
                foreach (EcritureComptable ec in ecritures)
                {
                    requete = "SELECT * from ecriture_comptable where ec_poste=@poste and ec_montant=@montant and ec_date_ecr=@date and ec_deb_cred=@deb ";

                    cts = new CancellationTokenSource();
                    cts.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    // Amount and side start from Ec_montant and Ec_deb_cred. A non-zero credit
                    // replaces them, then a non-zero debit replaces them again, so when both are
                    // set the debit wins: credit 50 with debit 20 searches for 20 on side D.
                    decimal m = ec.Ec_montant;
                    string deb = ec.Ec_deb_cred;

                    if (ec.Ec_montant_credit != null && ec.Ec_montant_credit != 0)
                    {
                        m = (decimal)ec.Ec_montant_credit;
                        deb = "C";
                    }
                    if (ec.Ec_montant_debit != null && ec.Ec_montant_debit != 0)
                    {
                        m = (decimal)ec.Ec_montant_debit;
                        deb = "D";
                    }
                    var res = await dataService.QueryAsync<EcritureComptable>(requete, cts.Token, new { poste = ec.Ec_poste, date = ec.Ec_date_ecr, montant = m, deb = deb });

                    if (res != null)
                    {
                        List<EcritureComptable>? liste = res.ToList();

                        if (liste.Count > 0)
                        {
                            if (listres == null)
                                listres = new List<EcritureComptable>();
                            // Matches are not merged, so a stored row matched by two input entries
                            // is listed twice.
                            listres.AddRange(liste);
                        }
                    }


                }
                if (listres != null && listres.Count() > 0)
                {
                    string message = "";
                    foreach (EcritureComptable r in listres)
                    {
                        // Each field is HTML-encoded because the message is rendered as a
                        // MarkupString with line-break tags; the amount is appended with no space
                        // before the side letter.
                        message += "<br/>" + WebUtility.HtmlEncode(Convert.ToString(r.Ec_poste)) + " : " + WebUtility.HtmlEncode(Convert.ToString(r.Ec_libelle)) + " ref = " + WebUtility.HtmlEncode(Convert.ToString(r.Ec_ref)) + " mt = " + r.Ec_montant + WebUtility.HtmlEncode(Convert.ToString(r.Ec_deb_cred));
                    }
                    // Choosing Non or closing the box yields null, which GetValueOrDefault turns
                    // into false; with no matches, resu keeps its initial true.
                    resu = (await dialogService.ShowMessageBox("Existence d'écriture(s) équivalente(s)", (MarkupString)("Des écritures équivalentes ont été trouvées :" + message + "<br/>Êtes vous sûr(e) de vouloir valider ces écritures ?"), yesText: "Oui", cancelText: "Non")).GetValueOrDefault();
                }
                return resu;

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                // Any exception, including cancellation when the query timeout elapses, ends in
                // false after the error dialog.
                return false;
            }
        }
    }
}
