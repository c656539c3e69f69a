/*
 * Reads bank guides and their lines from the database. RecupererListeGuidesBanques runs three
 * whole-table queries, then joins each guide to its lines and its bank in memory.
 * RecupererElemsGuideBanque fetches the lines of one guide through a parameter. The string
 * constants are named action values, and m_liste_actions offers four of the five, leaving out
 * st_non_prevu. Every error is shown in a dialog and turned into null.
 */
using System;
using System.Collections.Generic;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Interfaces;
using Microsoft.Extensions.Primitives;
using MudBlazor;
using BraleZo.Siteweb.Services;
using System.Threading;

namespace BraleZo.Siteweb.Classe.Compta;

public class ElemGuideBanque
{
    public int Ebg_guide { get; set; }
    public int Ebg_ligne { get; set; }
    public string Ebg_libelle { get; set; }
    public int? Ebg_contrepartie { get; set; }
    public string Ebg_action { get; set; }

    public static async Task<List<ElemGuideBanque>?> RecupererElemsGuideBanque(int guide_id, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
    {

        try
        {

            // Code pour récupérer les éléments du guide sur la base de donnée
            string st = "select * from elem_guide_banque where ebg_guide = @guide order by ebg_ligne asc";

            var param_g = new
            {
                guide = guide_id
            };
            IEnumerable<ElemGuideBanque>? result = await dataService.QueryAsync<ElemGuideBanque>(st, m_cancellationToken, param_g);

            if (result != null)
            {
                return result.ToList();
            }

            return null;

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            return null;
        }
    }

}
public class GuideSaisieBanque
{
    public const string st_ignore = "IGNORER";
    public const string st_creer = "CREER";
    public const string st_verif_creer = "VERIFIER/CREER";
    public const string st_verif = "VERIFIER";
    public const string st_non_prevu = "NON PREVU";
    public int Gsb_id { get; set; }
    public int Gsb_banque { get; set; }
    public int Gsb_compte { get; set; }
    public string? Pc_intitule { get; set; }
    public int Gsb_col_date { get; set; }
    public int Gsb_col_libelle { get; set; }
    public int Gsb_col_debit { get; set; }
    public int Gsb_col_credit { get; set; }
    public int Gsb_col_detail { get; set; }

    public BanqueSociete? Banque { get; set; }
    public List<ElemGuideBanque>? Liste_elem { get; set; }

    /// <summary>
    /// Without a bank this is the account title alone. With one it reads name, poste, then title:
    /// for example, "Banque Nord", 512 and "Compte courant" give "Banque Nord 512 : Compte
    /// courant".
    /// </summary>
    public string Libelle { get { if (Banque == null) return Pc_intitule; else return Banque.Bs_nom + " " + Banque.Bs_poste.ToString() + " : " + Pc_intitule; } }

    public static List<string?>? m_liste_actions
    {
        // A new list is built on every read, so callers may change it without affecting others.
        get { return new List<string?> { st_ignore, st_creer, st_verif_creer, st_verif }; }
    }
    public static async Task<List<GuideSaisieBanque>?> RecupererListeGuidesBanques(IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
    {
        try
        {

            // Code pour tout récupérer les guides sur la base de donnée
            string st = "select * from guide_saisie_banque join plan_comptable on pc_poste=gsb_compte  order by  gsb_id";
            var param_g = new
            {
            };
            // The inner join drops any guide whose gsb_compte has no plan_comptable row; the join
            // is what fills Pc_intitule.
            IEnumerable<GuideSaisieBanque>? result = await dataService.QueryAsync<GuideSaisieBanque>(st, m_cancellationToken, param_g);

            // récup des elements des guides
            st = "select * from elem_guide_banque  order by ebg_guide,ebg_ligne";
            IEnumerable<ElemGuideBanque>? res2 = await dataService.QueryAsync<ElemGuideBanque>(st, m_cancellationToken, param_g);

            // récup des banques
            st = "select * from banque_societe  order by bs_id";
            IEnumerable<BanqueSociete>? res3 = await dataService.QueryAsync<BanqueSociete>(st, m_cancellationToken, param_g);

            if (result != null)
            {
                List<GuideSaisieBanque>? liste_g = result.ToList();
                // An empty result comes back as an empty list, not as null.
                if (liste_g != null && liste_g.Count > 0)
                {
                    // mettre ces eléments dans les guides correspondants
                    foreach (var gu in liste_g)
                    {
                        gu.Liste_elem = res2
                                        .Where(x => x.Ebg_guide == gu.Gsb_id)
                                        .OrderBy(x => x.Ebg_ligne)
                                        .ToList();
                        // First throws when no bank has the guide's Gsb_banque. The catch below
                        // then makes the whole load show a dialog and return null.
                        gu.Banque = res3.Where(x => x.Bs_id == gu.Gsb_banque).First();

                    }
                }
                return liste_g;
            }
            else
            {
                return null;
            }

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            return null;
        }
    }

}
