/*
 * Builds and signs the fingerprint strings of a cash register's records: tickets, sales, payments,
 * cash movements, reprints, invoices, grand totals and archives. It also writes signed payment,
 * cash-movement and reprint rows. Each Empreinte method turns amounts into cents, the time into 14
 * digits, and adds counters, ending with a flag and the previous signature. The matching Sign
 * method passes that string to ClassBib.Signer, so each record chains onto the one before it. The
 * Enregistrer methods read the last id and signature of a poste from compteur, sign and insert new
 * rows, then write the new id and signature back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Syncfusion.Blazor.Calendars;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Classe.Norme;
using Microsoft.Data.SqlClient;
using System.Data;
using System.IO.Compression;
using MudBlazor;
using Microsoft.VisualBasic;
using System.Data.Common;


namespace BraleZo.Siteweb.Classe.Norme
{
    /// <summary>
    /// Holds only static members and no state of its own. Every catch writes the error text to the
    /// static ClassVente.mess_erreur and shows it through ClassErreur. ClassVente.AfficheMessageBox
    /// decides whether some validation errors are also shown as dialogs.
    /// </summary>
    public class ClassFonctions
    {
        /// <summary>
        /// One per-rate line of a total. The list-based Empreinte methods read only TTC and Taux
        /// from it, appending each line's TTC and rate in cents one after the other with no
        /// separator between lines.
        /// </summary>
        public class MontantTtcTaux
        {
        
           public decimal TTC_reel { get; set; }
           public decimal  TTC { get; set; }
            public decimal HT { get; set; }
            public decimal Taux { get; set; }
            public int CodeTaux { get; set; }

            /// <summary>
            /// Arguments come in the order TTC, Taux, HT, CodeTaux, TTC_reel, which is not the
            /// order the properties are declared in. No value is checked or rounded.
            /// </summary>
            public MontantTtcTaux(decimal ttc, decimal taux, decimal HT, int ctaux, decimal ttc_reel)
            {
                this.TTC = ttc;
                this.Taux = taux;
                this.HT = HT;
                CodeTaux = ctaux;
                TTC_reel = ttc_reel;
            }

            /// <summary>
            /// Fits Comparison&lt;MontantTtcTaux&gt;, so it can be handed to List.Sort: ascending
            /// Taux, with ties broken by ascending CodeTaux. Example: (5.5, code 2), (20, code 1),
            /// (5.5, code 1) sorts to (5.5,1), (5.5,2), (20,1). The fingerprints concatenate lines
            /// in list order, so a fixed order makes the same set of lines give the same string.
            /// </summary>
            public static int CompareTaux(MontantTtcTaux a, MontantTtcTaux b)
            {
                // Comparer d'abord par Taux
                int compareResult = a.Taux.CompareTo(b.Taux);
                if (compareResult != 0)
                {
                    return compareResult;
                }

                // Si les Taux sont identiques, comparer par CodeTaux
                return a.CodeTaux.CompareTo(b.CodeTaux);
            }
        }

    
        /// <summary>
        /// Builds the ticket fingerprint with EmpreinteTicket, then signs it with ClassBib.Signer.
        /// On an exception the text goes to ClassVente.mess_erreur, a dialog is shown and "" is
        /// returned, so callers detect failure by testing for an empty result. The other Sign
        /// methods below follow the same two steps and the same failure value.
        /// </summary>
        public static async Task<String> SignTicket(
                IDialogService dialogService ,
                        List<MontantTtcTaux> listMontants,
                         decimal totalTTC,
                       DateTime heure,
                        long numTicket,
                           string typeOp,
                             string signPrec, int numPoste
                             , string nomSocetMaj)
        {
            String empreinte, signature;
            signature = "";
            try
            {
              empreinte = await  EmpreinteTicket(dialogService , listMontants, totalTTC, heure, numTicket, typeOp, signPrec, numPoste,nomSocetMaj);
                signature = await ClassBib.Signer(empreinte,dialogService);

                return signature;
            }

            catch (Exception ex)
            {
                // mess_erreur is overwritten here, so it keeps only the latest exception;
                // EnregistrerReglement and EnregistrerEncaissement later append their own line to
                // it.
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";

            }
        }

        /// <summary>
        /// Layout: for each line, TTC cents then rate cents. Then come ",total cents",
        /// ",timestamp", ",ticket number directly followed by poste" and ",typeOp". It ends with
        /// ",N", or with ",O," and the previous signature. Example: lines (12.00, 20) and (5.50,
        /// 5.5), total 17.50, ticket 3000000000000001, poste 3, typeOp V and no previous signature
        /// give "12002000550550,1750,&lt;14 digits&gt;,30000000000000013,V,N".
        /// </summary>
        public static async Task<String> EmpreinteTicket(
         IDialogService dialogService,
         List<MontantTtcTaux> listMontants,
         decimal totalTTC,
       DateTime heure,
        long numTicket,
           string typeOp,
             string signPrec,
             int numPoste
             , string nomSocetMaj)
        {
            try
            {
                String empreinte;
                empreinte = "";
                foreach (MontantTtcTaux montantTtcTaux in listMontants)
                {
                    // An empty list leaves the string empty, so it starts with the comma before
                    // the total. A null list throws and ends in the catch, which returns "".
                    empreinte = empreinte + MtToString(dialogService, montantTtcTaux.TTC, nomSocetMaj) + MtToString(dialogService, montantTtcTaux.Taux, nomSocetMaj);
                }
                empreinte = empreinte + "," + MtToString(dialogService, totalTTC, nomSocetMaj);
                empreinte = empreinte + "," + HToString(dialogService, heure, nomSocetMaj);

                // Both numbers are written as plain decimal digits with no separator between them:
                // ticket 3000000000000001 and poste 3 give "30000000000000013".
                empreinte = empreinte + "," + numTicket.ToString() + numPoste.ToString();

                empreinte = empreinte + "," + typeOp;
                // signPrec must not be null, since Trim on null throws and the method returns "".
                // Whitespace alone counts as no previous signature and gives ",N". Otherwise the
                // untrimmed value follows ",O", which links this fingerprint to the record signed
                // before it.
                if (signPrec.Trim().Length > 0)
                {
                    empreinte = empreinte + ",O";
                    empreinte = empreinte + "," + signPrec;
                }
                else
                {

                    empreinte = empreinte + ",N";
                }
                return empreinte;

            }
            catch (Exception ex)
            {

                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";
            }
        }

        /// <summary>
        /// Signs a sale line: EmpreinteVente builds the string and ClassBib.Signer signs it. Any
        /// exception shows a dialog and returns "".
        /// </summary>
        public static async Task<String> SignVente(IDialogService dialogService,
            decimal TTC,
             DateTime heure,
            long numTicket,
            long idSeq,
            string signPrec, int numPoste
            , string nomSocetMaj)
        {
            String empreinte, signature;
            signature = "";
            try
            {
                empreinte = await EmpreinteVente(dialogService , TTC, heure, numTicket, idSeq, signPrec, numPoste, nomSocetMaj);
                // Runs only if the fingerprint step did not throw; EmpreinteVente catches its own
                // errors and returns "" in that case.
                signature = await ClassBib.Signer(empreinte,dialogService);

                return signature;
            }

            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";

            }
        }

        /// <summary>
        /// Layout: "TTC cents", ",timestamp", ",idSeq directly followed by poste", ",ticket
        /// number", then ",N" or ",O,previous". There are no per-rate lines. Example: 42.30, idSeq
        /// 3000000000000005, poste 3, ticket 3000000000000002, no previous signature: "4230,&lt;14
        /// digits&gt;,30000000000000053,3000000000000002,N".
        /// </summary>
        public static async Task<String> EmpreinteVente(IDialogService dialogService,
           decimal TTC,
                DateTime heure,
                    long numTicket,
                   long idSeq,
                    string signPrec
            , int numPoste
            , string nomSocetMaj)
        {
            try
            {
                String empreinte;
                empreinte = "";
                empreinte = empreinte + MtToString(dialogService, TTC, nomSocetMaj);
                empreinte = empreinte + "," + HToString(dialogService, heure, nomSocetMaj);

                empreinte = empreinte + "," + idSeq.ToString() + numPoste.ToString();
                empreinte = empreinte + "," + numTicket.ToString();// on ajoute le numero de ticket a la signature
                if (signPrec.Trim().Length > 0)
                {
                    empreinte = empreinte + ",O";
                    empreinte = empreinte + "," + signPrec;
                }
                else
                {

                    empreinte = empreinte + ",N";
                }
                return empreinte;

            }
            catch (Exception ex)
            {

                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";
            }
        }

        /// <summary>
        /// Signs one payment through EmpreinteReglement and ClassBib.Signer. EnregistrerReglement
        /// treats the "" returned on failure as a signal to roll back and return 0.
        /// </summary>
        public static async Task<String> SignReglement(IDialogService dialogService, decimal Montant,
             DateTime heure,
            long numTicket,
            long idSeq,
            string signPrec, int numPoste, string nomSocetMaj)
        {
            String empreinte, signature;
            signature = "";
            try
            {
                empreinte = await EmpreinteReglement(dialogService,Montant, heure, numTicket, idSeq, signPrec, numPoste, nomSocetMaj);
                signature = await ClassBib.Signer(empreinte,dialogService);

                return signature;
            }

            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";

            }
        }

        /// <summary>
        /// Same layout as EmpreinteVente, with the payment amount in place of TTC.
        /// EnregistrerReglement passes the amount net of change, so 50.00 tendered with 7.70 given
        /// back is signed as "4230".
        /// </summary>
        public static async Task<String> EmpreinteReglement(IDialogService dialogService,
            decimal Montant,
                DateTime heure,
                    long numTicket,
                   long idSeq,
                    string signPrec
            , int numPoste
            , string nomSocetMaj)
        {
            try
            {
                String empreinte;
                empreinte = "";
                empreinte = empreinte + MtToString(dialogService, Montant, nomSocetMaj);
                empreinte = empreinte + "," + HToString(dialogService, heure, nomSocetMaj);

                empreinte = empreinte + "," + idSeq.ToString() + numPoste.ToString();
                empreinte = empreinte + "," + numTicket.ToString();// on ajoute le numero de ticket a la signature
                if (signPrec.Trim().Length > 0)
                {
                    empreinte = empreinte + ",O";
                    empreinte = empreinte + "," + signPrec;
                }
                else
                {

                    empreinte = empreinte + ",N";
                }
                return empreinte;

            }
            catch (Exception ex)
            {

                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";
            }
        }

        /// <summary>
        /// Signs one cash movement through EmpreinteEncaissement and ClassBib.Signer.
        /// EnregistrerEncaissement stops and returns false when this gives "".
        /// </summary>
        public static async Task<String> SignEncaissement(IDialogService dialogService, int client, decimal Montant,
             DateTime heure,
            long idSeq,
            string signPrec, int numPoste, string nomSocetMaj)
        {
            String empreinte, signature;
            signature = "";
            try
            {
                empreinte = await EmpreinteEncaissement(dialogService, client, Montant, heure, idSeq, signPrec, numPoste, nomSocetMaj);
                signature = await ClassBib.Signer(empreinte,dialogService);

                return signature;
            }

            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";

            }
        }

        /// <summary>
        /// Starts with the client number, then ",amount cents", ",timestamp", ",idSeq followed by
        /// poste" and the flag; there is no ticket number. EnregistrerEncaissement passes cli
        /// unchanged, so a movement without a client is signed with 0 or a negative number even
        /// though it is stored as NULL. Example: client 0, 100.00, id 3000000000000001, poste 3
        /// gives "0,10000,&lt;14 digits&gt;,30000000000000013,N".
        /// </summary>
        public static async Task<String> EmpreinteEncaissement(IDialogService dialogService,
            int client,
            decimal Montant,
                DateTime heure,
                   long idSeq,
                    string signPrec
            , int numPoste
            , string nomSocetMaj)
        {
            try
            {
                String empreinte;
                empreinte = "";
                empreinte = empreinte + client.ToString();
                empreinte = empreinte + "," + MtToString(dialogService, Montant, nomSocetMaj);
                empreinte = empreinte + "," + HToString(dialogService, heure, nomSocetMaj);

                empreinte = empreinte + "," + idSeq.ToString() + numPoste.ToString();
                if (signPrec.Trim().Length > 0)
                {
                    empreinte = empreinte + ",O";
                    empreinte = empreinte + "," + signPrec;
                }
                else
                {

                    empreinte = empreinte + ",N";
                }
                return empreinte;

            }
            catch (Exception ex)
            {

                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";
            }
        }


    /// <summary>
    /// Signs one reprint record through EmpreinteDuplicata and ClassBib.Signer. MajEditionTicket
    /// stores whatever this returns in dt_signature.
    /// </summary>
    public static async Task<String> SignDuplicata(IDialogService dialogService, 
                long numDoc , 
                string typeDoc , 
                int numReImpression , 
                int codeOperateur ,
                 DateTime heure,
                string numTicket,
                int numPoste,
                string signPrec,
                string nomSocetMaj)
        {
            String empreinte, signature;
            signature = "";
            try
            {
                empreinte = await EmpreinteDuplicata(dialogService, numDoc, typeDoc, numReImpression, codeOperateur, heure, numTicket, numPoste, signPrec, nomSocetMaj);
                signature =await  ClassBib.Signer(empreinte,dialogService);

                return signature;
            }

            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";

            }
        }

        /// <summary>
        /// Every field, the first one included, is preceded by a comma, so the string begins with
        /// ",". The fields are: document id, typeDoc, reprint number, operator code, timestamp,
        /// ticket number as text, then the flag. numPoste is not part of it. Example: id 8, type T,
        /// reprint 2, operator 5, ticket "3000000000000001", no previous signature:
        /// ",8,T,2,5,&lt;14 digits&gt;,3000000000000001,N".
        /// </summary>
        public static async Task<String> EmpreinteDuplicata(IDialogService dialogService ,
            long numDoc, 
             string typeDoc, 
                int numReImpression ,
                int codeOperateur,
                DateTime heure,
                  string numTicket,
                    int numPoste,
                    string signPrec,
                    string nomSocetMaj)
        {
            try
            {
                String empreinte;

                empreinte = "" ;

                empreinte = empreinte+ "," + numDoc.ToString();
                empreinte = empreinte+"," + typeDoc.ToString();
                empreinte = empreinte + "," + numReImpression.ToString();
               empreinte = empreinte + "," + codeOperateur.ToString();
               empreinte = empreinte + "," + HToString(dialogService, heure, nomSocetMaj);
                empreinte = empreinte+"," + numTicket;
                if (signPrec.Trim().Length > 0)
                {
                    empreinte =empreinte + ",O";
                    empreinte = empreinte + "," + signPrec;
                }
                else
                {

                    empreinte=empreinte + ",N";
                }
                return empreinte;

            }
            catch (Exception ex)
            {

                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";
            }
        }

        /// <summary>
        /// Signs an invoice through EmpreinteFacture and ClassBib.Signer. The same empty-string
        /// failure value applies.
        /// </summary>
        public static async Task<String> SignFacture(IDialogService dialogService,
                        List<MontantTtcTaux> listMontants,
                         decimal totalTTC,
                       DateTime heure,
                        int numfac,
                           int numAgence,
                             int numPoste
                             , string raisonSociale
                            , int codePostal
                            , string numeroTVA
                            , string signPrec
                            , string nomSocetMaj)
        {
            string empreinte, signature;
            signature = "";
            try
            {
               empreinte = await EmpreinteFacture(dialogService,listMontants, totalTTC, heure, numfac, numAgence, numPoste , raisonSociale, codePostal, numeroTVA ,
                   signPrec, nomSocetMaj);
                signature = await ClassBib.Signer(empreinte, dialogService); ;

                return signature;
            }

            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";
            }
        }

        /// <summary>
        /// Starts with the same per-rate lines and total as EmpreinteTicket. Then come the
        /// timestamp, the invoice number directly followed by poste, the normalised company name,
        /// the postal code, the normalised VAT number and the flag. numAgence is not appended.
        /// </summary>
        public static async Task<String> EmpreinteFacture(
           IDialogService dialogService,
         List<MontantTtcTaux> listMontants,
         decimal totalTTC,
       DateTime heure,
        int numfac,
           int numAgence,
             int numPoste
             , string raisonSociale
            , int codePostal
            , string numeroTVA
            , string signPrec
            , string nomSocetMaj)
        {
            try
            {
                string empreinte;
                empreinte = "";
                foreach (MontantTtcTaux montantTtcTaux in listMontants)
                {
                    empreinte = empreinte + MtToString(dialogService, montantTtcTaux.TTC, nomSocetMaj) + MtToString(dialogService, montantTtcTaux.Taux, nomSocetMaj);
                }
                empreinte = empreinte + "," + MtToString(dialogService, totalTTC, nomSocetMaj);
                empreinte = empreinte + "," + HToString(dialogService, heure, nomSocetMaj);

                empreinte = empreinte + "," + numfac.ToString() + numPoste.ToString();
                // on le met en majuscule et on enleve les espaces pour eviter les difference avec le serveur
                string informationTexte = raisonSociale.Replace(" ", "").ToUpper();
                empreinte = empreinte + "," + informationTexte;
                // codePostal is an int, so a code written with a leading zero, such as 01000,
                // appears as "1000".
                empreinte = empreinte + "," + codePostal.ToString();
                // on enleve les espaces pour eviter les difference avec le serveur
                string informationNumerique = numeroTVA.Replace(" ", "");
                empreinte = empreinte + "," + informationNumerique;
                if (signPrec.Trim().Length > 0)
                {
                    empreinte = empreinte + ",O";
                    empreinte = empreinte + "," + signPrec;
                }
                else
                {

                    empreinte = empreinte + ",N";
                }
                return empreinte;

            }
            catch (Exception ex)
            {

                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";
            }
        }

    /// <summary>
    /// Signs a grand-total record through EmpreinteGrandTotal and ClassBib.Signer. It returns "" on
    /// any exception.
    /// </summary>
    public static async Task<String> SignGrandTotal(
                IDialogService dialogService,
                        List<MontantTtcTaux> listMontants,
                         decimal totalTTC,
                       DateTime heure,
                        string numIdPeriode,
                         string signPrec, string nomSocetMaj)
        {
            String empreinte, signature;
            signature = "";
            try
            {
               empreinte = await  EmpreinteGrandTotal(dialogService, listMontants, totalTTC, heure, numIdPeriode, signPrec, nomSocetMaj); 
                signature = await ClassBib.Signer(empreinte,dialogService);

                return signature;
            }

            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";

            }
        }

        /// <summary>
        /// Per-rate lines and total as in EmpreinteTicket, then the timestamp, the period
        /// identifier exactly as passed, and the flag. No poste or ticket number enters this
        /// fingerprint.
        /// </summary>
        public static async Task<String> EmpreinteGrandTotal(
         IDialogService dialogService,
         List<MontantTtcTaux> listMontants,
         decimal totalTTC,
       DateTime heure,
        string numIdPeriode,
                    string signPrec, string nomSocetMaj)
        {
            try
            {
                String empreinte;
                empreinte = "";
                foreach (MontantTtcTaux montantTtcTaux in listMontants)
                {
                    empreinte = empreinte + MtToString(dialogService, montantTtcTaux.TTC, nomSocetMaj) + MtToString(dialogService, montantTtcTaux.Taux, nomSocetMaj);
                }
                empreinte = empreinte + "," + MtToString(dialogService, totalTTC, nomSocetMaj);
                empreinte = empreinte + "," + HToString(dialogService, heure, nomSocetMaj);

                empreinte = empreinte + "," + numIdPeriode;
                if (signPrec.Trim().Length > 0)
                {
                    empreinte = empreinte + ",O";
                    empreinte = empreinte + "," + signPrec;
                }
                else
                {

                    empreinte = empreinte + ",N";
                }
                return empreinte;

            }
            catch (Exception ex)
            {

                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";
            }
        }

        /// <summary>
        /// Signs an archive record through EmpreinteArchive and ClassBib.Signer. It returns "" on
        /// any exception.
        /// </summary>
        public static async Task<String> SignArchive(IDialogService dialogService, 
                        List<MontantTtcTaux> listMontants,
                         decimal totalTTC,
                       DateTime heure,
                        string numIdCompletTerminal,
                           string typeOp,
                           int numAgence,
                             int numPoste
                             , string signPrec, string nomSocetMaj)
        {
            string empreinte, signature;
            signature = "";
            try
            {
                empreinte = await EmpreinteArchive(dialogService,listMontants, totalTTC, heure, numIdCompletTerminal, typeOp, numAgence, numPoste, signPrec, nomSocetMaj); 
                signature = await ClassBib.Signer(empreinte,dialogService);

                return signature;
            }

            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";

            }
        }

        /// <summary>
        /// Per-rate lines and total as in EmpreinteTicket, then the timestamp, the terminal
        /// identifier text, typeOp and the flag. numAgence and numPoste are passed in but not
        /// written into the string.
        /// </summary>
        public static async Task<String> EmpreinteArchive(IDialogService dialogService,
         List<MontantTtcTaux> listMontants,
         decimal totalTTC,
       DateTime heure,
        string numIdCompletTerminal,
           string typeOp,
           int numAgence,
             int numPoste
                    , string signPrec
                    , string nomSocetMaj)
        {
            try
            {
                string empreinte;
                empreinte = "";
                foreach (MontantTtcTaux montantTtcTaux in listMontants)
                {
                    empreinte = empreinte + MtToString(dialogService, montantTtcTaux.TTC, nomSocetMaj) + MtToString(dialogService, montantTtcTaux.Taux, nomSocetMaj);
                }
                empreinte = empreinte + "," + MtToString(dialogService, totalTTC, nomSocetMaj);
                empreinte = empreinte + "," + HToString(dialogService, heure, nomSocetMaj);
                empreinte = empreinte + "," + numIdCompletTerminal;
                empreinte = empreinte + "," + typeOp;
                if (signPrec.Trim().Length > 0)
                {
                    empreinte = empreinte + ",O";
                    empreinte = empreinte + "," + signPrec;
                }
                else
                {

                    empreinte = empreinte + ",N";
                }
                return empreinte;

            }
            catch (Exception ex)
            {

               ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";
            }
        }


        /// <summary>
        /// Returns ClassBib.Verifier's answer for the exact data string and signature. To check a
        /// stored record, data must be rebuilt with the same Empreinte method and inputs, including
        /// the previous signature and the same timestamp. An exception shows a dialog and yields
        /// false, so an error and a mismatch return the same value.
        /// </summary>
        public static  async Task<bool> VerifierSignature(IDialogService dialogService , 
            string data, string signature , string nomSocetMaj)
        {
            bool resultat;

            try
            {
                resultat = await ClassBib.Verifier(data, signature,dialogService);

                return resultat;
            }

            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return false;
            }
        }



        /// <summary>
        /// transforme le montant en chaine de caractere pour la signature 
        /// </summary>
        /// <param name="montant"></param>
        /// <returns></returns>
        private static String MtToString(IDialogService dialogService , decimal montant, string nomSocetMaj)
        {

            
            try
            {
                // Scales to cents and formats with no decimals, so anything below a cent is
                // rounded off. Examples: 12.5 gives "1250", 0.004 gives "0", -3.20 gives "-320".
                // Tax rates go through this too, so 20 becomes "2000" and 5.5 becomes "550".
                decimal mt;
                 mt= montant * 100;
                return (mt.ToString("0"));
            }
            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";


            }


        }


        /// <summary>
        /// transforme la date en chaine de caractere pour la signature 
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        private static String HToString(IDialogService dialogService, DateTime date, string nomSocetMaj)
        {
            try
            {
                // Fixed 14-digit layout: year first, 24-hour clock, no separators, seconds kept
                // and fractions of a second dropped. The value is formatted as given, with no
                // time-zone conversion, so rebuilding a fingerprint needs the identical stored
                // DateTime.
                return (date.ToString("yyyyMMddHHmmss"));
            }
            catch (Exception ex)
            {

                ClassVente.mess_erreur = ex.ToString();

                ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";
            }



        }

        /// <summary>
        /// Reads this poste's ticket counter from compteur. It returns the next ticket number and
        /// the last ticket signature to chain onto. premSign is false on every return path. A null
        /// table returns (-1, false, ""). A missing row throws on Rows[0] and also returns (-1,
        /// false, "") after the dialog.
        /// </summary>
        public static async Task<(long numTicket, bool premSign, string signaturePrec)> NumeroTicket(IDataService dataService , IDialogService dialogService, int numPoste, string nomSocetMaj )
        {
            long res = -1;
            bool premSign = false;
            var signaturePrec = "";
            try
            { 
                    string sql = "select c_num_ticket,c_signature_ticket from compteur where  c_poste=@c_poste";
                DataTable dataTable = await dataService.QueryDataTableAsync(sql, new { c_poste = numPoste });
                if (dataTable == null) return (res ,premSign, signaturePrec);
                // A stored 0 means no ticket has been numbered yet on this poste. A DBNull counter
                // makes Convert.ToInt64 throw and ends in the catch.
                if (Convert.ToInt64(dataTable.Rows[0]["c_num_ticket"]) == 0)
                {
                    // numPoste times the long literal is computed in long, so the poste sits above
                    // 10^15: poste 3 starts at 3000000000000001. Poste numbers up to 9223 fit in a
                    // long this way; 9224 would overflow.
                    res = numPoste * 1000000000000000 + 1;
                    signaturePrec = "";
                }
                else
                {
                    // Unlike the DernierIdSeq methods, this returns the next number, already
                    // incremented. The signature beside it is the previous link of the ticket
                    // chain.
                    res = Convert.ToInt64(dataTable.Rows[0]["c_num_ticket"]) + 1;
                    signaturePrec = dataTable.Rows[0]["c_signature_ticket"].ToString();
                }


                return (res, premSign, signaturePrec);
            }

            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return (-1, false, "");
            }

        }


        /// <summary>
        /// Returns the last sale id used, not the next one. A zero counter gives numPoste × 10^15
        /// (poste 3 gives 3000000000000000), so callers add 1 before signing and the first id ends
        /// in 001. The signature is the previous link of the sale chain, empty before the first
        /// sale. A failed read returns (-1, "").
        /// </summary>
        public static async Task<(long id, String signature)> DernierIdSeqVente(IDataService dataService, IDialogService dialogService, int numPoste, string nomSocetMaj )
        {
            long res = -1;
            var signVente = "";
            try
            {
                string sql = "select c_num_vente,c_signature_vente from compteur where  c_poste=@c_poste";
                DataTable dataTable = await dataService.QueryDataTableAsync(sql, new { c_poste = numPoste });
                if (dataTable == null) return (res,signVente);
                if (Convert.ToInt64(dataTable.Rows[0]["c_num_vente"]) == 0)
                {
                    res = numPoste * 1000000000000000;
                    signVente = "";
                }
                else
                {
                    res = Convert.ToInt64(dataTable.Rows[0]["c_num_vente"]);
                    signVente = dataTable.Rows[0]["c_signature_vente"].ToString();
                }

                return (res, signVente);
            }

            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return (-1, "");
            }

        }

        /// <summary>
        /// Same rule as DernierIdSeqVente, applied to the payment columns of compteur.
        /// EnregistrerReglement pre-increments the returned id once per payment it inserts.
        /// </summary>
        public static async Task<(long id, String signature)> DernierIdSeqReglement(IDataService dataService, IDialogService dialogService, int numPoste, string nomSocetMaj)
        {
            long res = -1;
            var signReglement = "";
            try
            {
                string sql = "select c_num_reglement,c_signature_reglement from compteur where  c_poste=@c_poste";
                DataTable dataTable = await dataService.QueryDataTableAsync(sql, new { c_poste = numPoste });
                if (dataTable == null) return (res, signReglement);
                if (Convert.ToInt64(dataTable.Rows[0]["c_num_reglement"]) == 0)
                {
                    res = numPoste * 1000000000000000;
                    signReglement = "";
                }
                else
                {
                    res = Convert.ToInt64(dataTable.Rows[0]["c_num_reglement"]);
                    signReglement = dataTable.Rows[0]["c_signature_reglement"].ToString();
                }

                return (res, signReglement);
            }

            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return (-1, "");
            }

        }

        /// <summary>
        /// Same rule as DernierIdSeqVente, applied to the cash-movement columns.
        /// EnregistrerEncaissement adds 1 once for its single row.
        /// </summary>
        public static async Task<(long id, String signature)> DernierIdSeqEncaissement(IDataService dataService, IDialogService dialogService, int numPoste, string nomSocetMaj)
        {
            long res = -1;
            var signEncaissement = "";
            try
            {
                string sql = "select c_num_encaissement,c_signature_encaissement from compteur where  c_poste=@c_poste";
                DataTable dataTable = await dataService.QueryDataTableAsync(sql, new { c_poste = numPoste });
                if (dataTable == null) return (res, signEncaissement);
                if (Convert.ToInt64(dataTable.Rows[0]["c_num_encaissement"]) == 0)
                {
                    res = numPoste * 1000000000000000;
                    signEncaissement = "";
                }
                else
                {
                    res = Convert.ToInt64(dataTable.Rows[0]["c_num_encaissement"]);
                    signEncaissement = dataTable.Rows[0]["c_signature_encaissement"].ToString();
                }

                return (res, signEncaissement);
            }

            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return (-1, "");
            }

        }

        /// <summary>
        /// Inserts one reglement row per entry of lRegl, each signed and chained to the previous
        /// payment signature of this poste. It then stores the last id and signature in compteur
        /// and sends that counter update to dataServiceDegrade when one is given. With OpenAndClose
        /// it begins and commits its own transaction; otherwise it neither begins nor commits.
        /// Returns the last id written, 0 when a signature comes back empty, and a negative value
        /// on an empty list, a counter failure or an exception.
        /// </summary>
        public static async Task<long> EnregistrerReglement(IDataService dataService, IDialogService dialogService, DateTime date,
          IDataService dataServiceDegrade,
             CancellationToken cts,
            bool OpenAndClose,
            int caisse,
            int sous_caisse,
            int numPoste,
           int util, int cli, int fac,
           bool immediat,
           long ticket,
           int agence,
           string typeOp,
           int qte,
           List<Reglement> lRegl,
           string nomSocetMaj
           )
        {
            string st_err = "";
            try
            {

                // Checked before any transaction is opened, so an empty list returns -1 without
                // touching the database.
                if (lRegl.Count == 0)
                {
                    ClassVente.mess_erreur = "Liste de règlement vide !\nOpération annulée";
                    if (ClassVente.AfficheMessageBox)
                    {
                        await ClassErreur.AfficheErreur(dialogService, "Erreur", "Liste de règlement vide !\nOpération annulée", false, true, false);
                    }
                    return -1;
                }

                if (OpenAndClose)
                {

                    await dataService.BeginTransactionAsync();
                }


                // One dictionary serves every insert. Fixed values are set here and per-payment
                // values are overwritten in the loop. After the loop it still holds the last id
                // and signature, which the counter update reads through @regl_id_seq and
                // @regl_signature. Zero or negative cli, fac and ticket are stored as NULL.
                var params_sql = new Dictionary<string, object?>
                {

                    { "regl_poste", numPoste },
                    { "regl_montant", null },
                    { "regl_rendu", null },
                    { "regl_mode", null },
                    { "regl_ordre", null },
                    { "regl_type", typeOp },
                    { "regl_qte", qte },
                    { "regl_caisse", null },
                    { "regl_sous_caisse", null },
                    { "regl_cli", cli > 0 ? cli : null },
                    { "regl_immediat", immediat ? "O" : "N" },
                     { "regl_date", date },
                    { "regl_util", util },
                   
                    { "v_fac", fac>0? fac:null },
                    { "regl_ticket", ticket >0? ticket:null },
                    { "regl_agence", agence }, { "regl_id_seq", null }, { "regl_signature", null }
                };

                // caisse 0 is stored while sous_caisse 0 stays NULL: caisse is NULL only when
                // negative, sous_caisse whenever it is not positive.
                if (caisse >= 0)
                    params_sql["regl_caisse"] = caisse;
                if (sous_caisse > 0)
                    params_sql["regl_sous_caisse"] = sous_caisse;

                // recherche de l'id du dernier règlement
                var signatureReglement = "";
                // The id is the last one used and the signature is the previous link; both advance
                // together inside the loop below.
                var (reglId, signatureArchive) = await DernierIdSeqReglement(dataService, dialogService, numPoste, nomSocetMaj);
                signatureReglement = signatureArchive;
                // A negative id means the counter could not be read. No row is inserted and that
                // negative id is returned.
                if (reglId < 0)
                {
                    dataService.RollbackTransaction();
                    ClassVente.mess_erreur = "Erreur dans le calcul du numero de reglement\nOperation annulee , veuillez prevenir votre fournisseur";
                    if (ClassVente.AfficheMessageBox)
                    {
                        await ClassErreur.AfficheErreur(dialogService, "Erreur", "Erreur dans le calcul du numero de reglement\nOpération annulée , veuillez prévenir votre fournisseur", false, true, false);
                    }

                    return reglId;
                }

                foreach (Reglement reglement in lRegl)
                {
                    params_sql["regl_mode"] = reglement.mode;
                    // The stored amount is net of change: montant 50.00 with a_rendre 7.70 stores
                    // 42.30 and rendu 7.70. The same net value is what gets signed.
                    params_sql["regl_montant"] = (reglement.montant - reglement.a_rendre);
                    params_sql["regl_rendu"] = reglement.a_rendre;
                    if (reglement.ordre > 0)
                        params_sql["regl_ordre"] = reglement.ordre;
                    else
                        params_sql["regl_ordre"] = null;
                    // signature du règlement
                    signatureReglement =  await SignReglement(dialogService , reglement.montant - reglement.a_rendre, date, ticket, ++reglId, signatureReglement, numPoste, nomSocetMaj);
                    // The signing call above pre-increments reglId, so the first payment gets last
                    // id + 1 and each new signature becomes the previous link of the next payment.
                    // Example: last id 3000000000000004 with two payments inserts ids ending in
                    // 005 and 006, and 006 with its signature ends up in compteur. An empty result
                    // means SignReglement failed.
                    if (signatureReglement.Trim() == "")
                    {
                        // This appends to the exception text SignReglement already stored. The
                        // method returns 0 here but -1 on its other failures, so the two cases
                        // differ by value.
                        ClassVente.mess_erreur += "\nSignature Reglement  non faite ! Opération annulée. ";
                        if (ClassVente.AfficheMessageBox)
                        {
                            await ClassErreur.AfficheErreur(dialogService, "Erreur", "Signature Reglement  non faite ! Opération annulée.", false, true, false);
                        }
                        dataService.RollbackTransaction();

                        return 0;
                    }

                    params_sql["regl_id_seq"] = reglId;
                    params_sql["regl_signature"] = signatureReglement;

                    String st = "insert into reglement (regl_caisse,regl_sous_caisse,regl_mode, regl_date,regl_montant,regl_rendu,regl_fac,regl_cli,regl_util,regl_ordre," +
                   "  regl_ticket, regl_type,regl_qte,regl_agence,regl_id_seq,regl_signature,regl_poste,regl_immediat ) values (@regl_caisse, @regl_sous_caisse,@regl_mode,@regl_date,@regl_montant,@regl_rendu,@v_fac,@regl_cli,@regl_util,@regl_ordre, @regl_ticket,@regl_type,@regl_qte,@regl_agence,@regl_id_seq,@regl_signature,@regl_poste,@regl_immediat )";
                    
                    // Each insert reuses the dictionary with the current payment's mode, amounts,
                    // order, id and signature.
                    await dataService.ExecuteAsync(st, params_sql);

                }
               
                // On met à jour le compteur de reglement
                String sti = " update compteur"
                    + " set c_num_reglement=@regl_id_seq, c_signature_reglement=@regl_signature "
                    + " where  c_poste=@regl_poste ";
                // Writes only this poste's compteur row, using the id and signature of the last
                // payment, so the next call continues the chain from there.
                await dataService.ExecuteAsync(sti, params_sql);

                // Only the counter update goes to dataServiceDegrade; the reglement inserts go to
                // dataService alone.
                if (dataServiceDegrade != null) {
                    await dataServiceDegrade.ExecuteAsync(sti, params_sql);
                }

                if (OpenAndClose)
                {
                    dataService.CommitTransaction();
                }

                return reglId;
            }
            catch (DbException ex)
            {
                // Database errors roll back only when this method opened the transaction. Other
                // exceptions, handled below, record and show the message without a rollback.
                if (OpenAndClose)
                    dataService.RollbackTransaction();

                ClassVente.mess_erreur = "Enregistrement des règlements annulé :\n" + st_err +"\n" + ex.ToString();
                await ClassErreur.AfficheErreur(dialogService, "Erreur", "Enregistrement des règlements annulé :\n" + st_err + "\n" + ex.ToString(), false, true, false);
                return -1;

            }
            catch (Exception ex)
            {
                

                ClassVente.mess_erreur = "Enregistrement des règlements annulé :\n" + st_err + "\n" + ex.ToString();
                await ClassErreur.AfficheErreur(dialogService, "Erreur", "Enregistrement des règlements annulé :\n" + st_err + "\n" + ex.ToString(), false, true, false);
                return -1;

            }
        }

        /// <summary>
        /// Writes one signed mvt_caisse row for this poste and advances its encaissement counter,
        /// chaining the new signature to the stored one. Returns true on success and false on any
        /// failure. With OpenAndClose it begins and commits its own transaction. The counter update
        /// is also sent to dataServiceDegrade when that is not null.
        /// </summary>
        public static async Task<bool> EnregistrerEncaissement(IDataService dataService, IDialogService dialogService, DateTime date,
           IDataService? dataServiceDegrade,
            bool OpenAndClose,
            int caisse,
            int sous_caisse,
            int numPoste,
           int util, int cli,
           string libelle,
           string code,
           int mc_ref,
           string mode_p,
           decimal montant,
           string imput_cpt,
           string transf,
           int agence,
           string nomSocetMaj
           )
        {
            string st_err = "";
            try
            {
                if (OpenAndClose)
                 {
                    await dataService.BeginTransactionAsync();
                }
                var (idMvt, signatureArchive) = await DernierIdSeqEncaissement(dataService, dialogService, numPoste, nomSocetMaj);
                var signMvt = signatureArchive;
                // A negative id means the counter read failed. Nothing has been written yet, so
                // the method rolls back and returns false.
                if (idMvt < 0)
                {
                    dataService.RollbackTransaction();
                    ClassVente.mess_erreur = "Problème dans le calcul du numero d'encaissement \nVeuillez prevenir votre fournisseur . Enregistrement annulé"  ;
                    if (ClassVente.AfficheMessageBox)
                    {
                        await ClassErreur.AfficheErreur(dialogService, "Erreur", "Problème dans le calcul du numero d'encaissement \nVeuillez prevenir votre fournisseur . Enregistrement annulé", false, true, false);
                    }

                    return false;
                }

                // The label keeps only its first 25 characters: a 30-character label loses its
                // last 5. A null libelle throws into the catch.
                if (libelle.Length > 25)
                {
                    libelle = libelle.Substring(0, 25);        
                }
                // Zero or negative sous_caisse and client become NULL, as does a transf that is
                // empty or only spaces. caisse and mc_ref are stored as given. mc_id_seq and
                // mc_signature are filled after signing.
                var paramsql = new Dictionary<string, object?>
                {

                    { "mc_caisse", caisse },
                    { "mc_sous_caisse", sous_caisse >0 ? sous_caisse : null },
                    { "mc_date_mvt", date },
                    { "mc_util", util },
                    { "mc_libelle", libelle },
                    { "mc_client", cli>0 ? cli : null },
                      { "mc_montant", montant },
                    { "mc_mode_p", mode_p },
                    { "mc_ref", mc_ref },
                    { "mc_code", code },
                      { "mc_imput_cpt", imput_cpt },
                   
                    { "mc_transf", transf.Trim().Length > 0 ? transf : null },
                   { "mc_poste", numPoste},
                    { "mc_agence", agence },
                    { "mc_id_seq", null }, { "mc_signature", null }
                };
                // Example: a zero counter on poste 3 comes back as 3000000000000000, so this first
                // movement gets 3000000000000001.
                idMvt = idMvt + 1;
                signMvt = await SignEncaissement(dialogService, cli, montant, date, idMvt, signMvt, numPoste, nomSocetMaj);
                // An empty result means SignEncaissement failed and already stored the exception
                // text. The extra line is appended to it before the rollback.
                if (signMvt.Trim() == "")
                {
                    ClassVente.mess_erreur += "\nSignature mouvement  non faite ! Opération annulée. ";
                    if (ClassVente.AfficheMessageBox)
                    {
                        await ClassErreur.AfficheErreur(dialogService, "Erreur", "Signature mouvement  non faite ! Opération annulée.", false, true, false);
                    }
                    dataService.RollbackTransaction();

                    return false;
                }

                paramsql["mc_id_seq"] = idMvt;
                paramsql["mc_signature"] = signMvt;

                String st = "insert into mvt_caisse " +
                   " (mc_caisse,mc_sous_caisse,mc_date_mvt,mc_util,mc_libelle,mc_client," +
                   "  mc_montant,mc_mode_p,mc_ref,mc_code,mc_imput_cpt,mc_transf,mc_poste " +
           ",mc_agence,mc_id_seq,mc_signature  ) values " +
           "(@mc_caisse,@mc_sous_caisse,@mc_date_mvt,@mc_util,@mc_libelle,@mc_client," +
       "  @mc_montant,@mc_mode_p,@mc_ref,@mc_code,@mc_imput_cpt,@mc_transf,@mc_poste " +
           ",@mc_agence,@mc_id_seq,@mc_signature  )";
                    
                await dataService.ExecuteAsync(st, paramsql);
                if (idMvt > 0 && signMvt.Trim().Length > 0)
                {


                    // st_err tags this step, so a database error from the counter update is
                    // reported with " maj compteur ". Errors from earlier steps carry an empty
                    // tag.
                    st_err = " maj compteur  ";

                    String sti = "update compteur"
                   + " set c_num_encaissement=@mc_id_seq, c_signature_encaissement=@mc_signature "
                   + " where c_poste=@mc_poste ";
                    // Stores the new id and signature on this poste's compteur row; the next
                    // movement will chain from them.
                    await dataService.ExecuteAsync(sti, paramsql);
                    if (dataServiceDegrade != null)
                        await dataServiceDegrade.ExecuteAsync(sti, paramsql);

                }

                if (OpenAndClose)
                {

                    dataService.CommitTransaction();
                }
                return true;


            }
            catch (DbException ex)
            {
                // Database errors roll back only when this method opened the transaction. The
                // general catch below records and shows the message without rolling back.
                if (OpenAndClose)
                    dataService.RollbackTransaction();


                ClassVente.mess_erreur = "Enregistrement encaissement annulé :\n" + st_err + "\n" + ex.ToString();
                await ClassErreur.AfficheErreur(dialogService, "Erreur", "Enregistrement encaissement annulé :\n" + st_err + "\n" + ex.ToString(), false, true, false);
                return false;

            }
            catch (Exception ex)
            {
              

                ClassVente.mess_erreur = "Enregistrement des règlements annulé :\n" + st_err + "\n" + ex.ToString();
                await ClassErreur.AfficheErreur(dialogService, "Erreur", "Enregistrement des règlements annulé :\n" + st_err + "\n" + ex.ToString(), false, true, false);
                return false;
            }
        }


        /// <summary>
        /// Shows one fixed error dialog. The printer name and exception passed in are not included
        /// in its text.
        /// </summary>
        public static async Task ImprimanteNonDisponible(IDialogService dialogService, string imp, Exception ex)
        {

               await ClassErreur.AfficheErreur(dialogService, "Erreur", "Imprimante non dispo a faire !", false, true, false);
        }

        /// <summary>
        /// Builds a short marker from the characters at positions 2, 6, 12 and 18 of sign, which
        /// needs at least 20 characters; shorter input gives "". Example: "ABCDEFGHIJKLMNOPQRST"
        /// gives "Infos Signature CGMS", and with nbImp above 0 "Infos Signature CGMS  -
        /// DUPLICATA". A null sign throws into the catch and returns "".
        /// </summary>
        public static async Task<String> InfosSignature(IDialogService dialogService,
                     string sign,
                           int nbImp
                           , string nomSocetMaj)
        {
            try
            {
                string informationSign;
                informationSign = "";
                if (sign!.Length > 19)
                {
                    informationSign = "Infos Signature " + sign.Substring(2, 1) + sign.Substring(6, 1) + sign.Substring(12, 1) + sign.Substring(18, 1);

                    if (nbImp > 0) informationSign += "  -  DUPLICATA";
                }
                return informationSign;

            }
            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return "";
            }
        }

        /// <summary>
        /// Records one reprint of a ticket. It sets the ticket's t_nb_imp to numImp and inserts a
        /// signed duplicata_ticket row chained to the row with the highest dt_id. Both writes
        /// happen in one transaction that this method always begins and commits itself. Errors roll
        /// back if the transaction was opened, then record and show the message; nothing is
        /// returned.
        /// </summary>
        public static async Task MajEditionTicket(IDataService dataService, IDialogService dialogService,
            long numTicket,
            int numImp,
            int nbLignes,
            string typeDoc,
            int util,
            int numAgence,
            int numPoste
            , string nomSocetMaj
          )
        {

            bool transactionOuverte = false;
            try
            {
                DateTime date = DateTime.Now;

                await dataService.BeginTransactionAsync();
                transactionOuverte = true;
                var paramsql = new Dictionary<string, object?>
                {
                    { "ticket", numTicket },
                    { "dt_num_impression",numImp },
                    { "dt_num_poste", numPoste },
                    { "dt_num_agence", numAgence },
                    { "dt_date", date },
                    { "dt_nb_lignes", nbLignes },
                    { "dt_utilisateur", util },
                    { "dt_1ere_sign", null },
                    { "dt_signature", null },
                };

                // This chain spans the whole duplicata_ticket table, not one poste: the previous
                // link is the row with max(dt_id). An empty table gives no row, which sets
                // premSign to true with numDoc 0 and an empty previous signature.
                string sql = "select dt_id, dt_signature from duplicata_ticket  where dt_id in (select max(dt_id) from duplicata_ticket) ";

                DataTable dataTable = await dataService.QueryDataTableAsync(sql, paramsql);
                bool premSign = false;
                long numDoc = 0;
                var signPrec = "";
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    numDoc = Convert.ToInt64(dataTable.Rows[0]["dt_id"]);
                    // The previous signature is trimmed before chaining. A NULL dt_signature
                    // becomes "", which gives ",N" in the fingerprint.
                    signPrec = dataTable.Rows[0]["dt_signature"].ToString().Trim() ;

                }
                else
                {
                    premSign = true;

                }

                String st = " update ticket set t_nb_imp=@dt_num_impression where t_numero=@ticket ";
                await dataService.ExecuteAsync(st, paramsql);

                st = " insert into duplicata_ticket " +
                    " (dt_date,dt_num_impression,dt_nb_lignes,dt_no_ticket,dt_utilisateur,dt_1ere_sign,dt_signature)" +
          " values ( @dt_date, @dt_num_impression, @dt_nb_lignes, @ticket, @dt_utilisateur, @dt_1ere_sign, @dt_signature) ";
              
                // numDoc + 1 is one past the highest dt_id read, for example 41 gives 42. The same
                // date is both signed and stored as dt_date, so the timestamp can be rebuilt
                // later. The signed id, typeDoc and poste are not among the inserted columns.
                var signature = await SignDuplicata(dialogService, numDoc + 1, typeDoc, numImp, util, date, numTicket.ToString(), numPoste, signPrec, nomSocetMaj);

                // premSign marks the first row of the chain: true only when the table had no row
                // before this insert.
                paramsql["dt_1ere_sign"] = premSign;
                paramsql["dt_signature"] = signature;

                await dataService.ExecuteAsync(st, paramsql);
                dataService.CommitTransaction();

            }
            catch (Exception ex)
            {
                if (transactionOuverte)
                    dataService.RollbackTransaction();
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                
            }
        }



        /// <summary>
        /// Calcul un numéro d'écriture comptable unique
        /// </summary>
        /// <param name="nomSocetMaj"></param>
        /// <param name="numagence"></param>
        /// <returns></returns>
        public static async Task<int> Calculer_num_ecriture(IDataService dataService, IDialogService dialogService,  string nomSocetMaj, int numagence)
        {
            try
         {
                // Each agency owns a block of one million numbers starting at agence × 100 ×
                // 1000000; for example, agence 2 covers the open interval 200000000 to 201000000.
                // The result is the largest ec_ag strictly inside that interval plus 1, or
                // 200000001 when there is none. The base fits in an int only up to agence 21.
                int UNITE_COMPTABLE=1000000;
             int matrice = 0;
                matrice =   (numagence * 100 + matrice) * UNITE_COMPTABLE;

                string sql = "select max(ec_ag) as id from ecriture_comptable where ec_ag>@num and ec_ag<@num2";
                DataTable dataTable = await dataService.QueryDataTableAsync(sql, new { num = matrice, num2 = matrice + UNITE_COMPTABLE });

                // max over no matching rows returns one row holding NULL, whose text is empty, so
                // the first-number branch is taken; a null table takes it too. Nothing is written
                // here, so the number is only taken once a row using it is inserted.
                if (dataTable == null || dataTable.Rows[0]["id"].ToString()!.Trim().Length==0)
                    matrice = matrice + 1;
                else
                    matrice = Convert.ToInt32(dataTable.Rows[0]["id"]) + 1;
                return matrice;

            }
            catch (Exception ex)
            {
                ClassVente.mess_erreur = ex.ToString();

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                // 0 is returned on any exception. It lies outside every agency block above 0, so
                // callers can tell it apart from a real number.
                return 0;
            }
        }


    }
}
