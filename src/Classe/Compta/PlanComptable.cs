/*
 * Represents chart-of-accounts entries and keeps them in one static list, shared by every caller
 * and loaded from the plan_comptable table in poste order. Each lookup helper first calls
 * RecupererPlanComptableStatic without forcing, so the table is read only when that list is null
 * or empty, and then filters or searches the cached list. The supplier helper keeps postes
 * 40100000 to 40199999 and the charge helper keeps 60000000 to 69999999, both sorted by intitulé.
 * On any exception, a helper shows an error dialog and returns null.
 */
using BraleZo.Siteweb.Interfaces;
using BraleZo.Siteweb.Services;
using MudBlazor;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Runtime.CompilerServices;

namespace BraleZo.Siteweb.Classe.Compta
{
    public class PlanComptable : INotifyPropertyChanged, IParentComptable
    {
        /// <summary>
        /// Validates a poste first as text and then as an integer: it must have at least eight
        /// characters and lie between 10000000 and 89000000 inclusive.
        /// </summary>
        public class CustomValidationPoste : ValidationAttribute
        {
            protected override ValidationResult IsValid(object? value, ValidationContext validationContext)
            {
                if (value != null)
                {
                    // The length is checked on the text form, so 4010000 fails here with the
                    // eight-digit message, while a nine-digit 401000000 passes this step and then
                    // fails the upper bound.
                    if (value.ToString().Length < 8)
                    {
                        return new ValidationResult("Le poste doit contenir 8 chiffres");
                    }
                    else
                    {
                        int intValue = Convert.ToInt32(value);
                        // A negative eight-character value such as -1000000 passes the length test
                        // and is rejected here.
                        if (intValue < 10000000)
                        {
                            return new ValidationResult("Le poste doit être supérieur à 10000000");
                        }
                        if (intValue > 89000000)
                        {
                            return new ValidationResult("Le poste doit être inférieur à 89000000");
                        }
                        else
                        {
                            return ValidationResult.Success;
                        }
                    }
                }
                // Only a null value reaches this message; since Pc_poste is an int, it never does
                // on that property.
                return new ValidationResult("Le champ 'Poste' est obligatoire");

            }

        }


        [CustomValidationPoste]
        public int Pc_poste { get; set; }
        public string? Pc_intitule { get; set; }
        public string? Pc_actif { get; set; }

        public int Num_ligne { get; set; }
        /// <summary>
        /// Joins poste and label for display: 40100000 and "Fournitures" give "40100000 -
        /// Fournitures".
        /// </summary>
        public string? Pc_intitule_et_poste => Pc_poste.ToString()+ " - " + Pc_intitule;

        public bool m_contient_ecritures { get; set; }

        public bool EstActif
        {
            // Any Pc_actif other than "N" counts as active, including null and the empty string
            // the loader produces from a database null; the setter only ever writes "O" or "N".
            get => Pc_actif != "N" || Pc_actif is null;
            set => Pc_actif = value ? "O" : "N";
        }
        public bool m_nouveau_pc { get; set; }
        public bool m_modification_en_cours { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is passed.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Because the list is static, the loaded list and any changes to its items are shared by
        /// all callers; only a reload in RecupererPlanComptableStatic replaces it.
        /// </summary>
        public static List<PlanComptable>? liste_plan_comptable_static { get; set; }

        public static async Task<List<PlanComptable>?> RecupererFournisseursPlanComptable(bool  actif_uniqt,IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                // Loads the cache if needed. If the table is empty, the cache stays null, Where
                // then throws, and the catch shows the error and returns null.
                await RecupererPlanComptableStatic(false, dataService,dialogService);
                var liste_resultat = liste_plan_comptable_static.Where(x => x.Pc_poste >= 40100000 && x.Pc_poste < 40200000)
                    .OrderBy(x => x.Pc_intitule).ToList();
                if (actif_uniqt)
                {
                    // Keeps accounts whose Pc_actif is null or anything other than "N", the same
                    // rule EstActif uses.
                    liste_resultat = liste_resultat.Where(x => x.Pc_actif is null || x.Pc_actif!="N").ToList();
                }

                return liste_resultat;

            }
            catch (Exception e)
            {
                await  ClassErreur.AfficheErreur(dialogService, "Erreur", e.ToString(), false, true);
                return null;
            }
        }


        public static async Task<List<PlanComptable>?> RecupererChargesPlanComptable(bool actif_uniqt, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                await RecupererPlanComptableStatic(false, dataService, dialogService);
                var liste_resultat = liste_plan_comptable_static.Where(x => x.Pc_poste >= 60000000 && x.Pc_poste < 70000000)
                    .OrderBy(x => x.Pc_intitule).ToList();
                if (actif_uniqt)
                {
                    liste_resultat = liste_resultat.Where(x => x.Pc_actif is null || x.Pc_actif != "N").ToList();
                }

                return liste_resultat;

            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", e.ToString(), false, true);
                return null;
            }

        }

        

        /// <summary>
        /// Récupère un plan comptable par son ID
        /// </summary>
        /// <param name="id"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        public static async Task<PlanComptable?> RecupererPlanComptableId(int id, IDataService dataService, IDialogService dialogService)
        {
            try
            {
                await RecupererPlanComptableStatic(false, dataService, dialogService);

                // Returns the first account whose poste equals id, or null when none matches.
                return liste_plan_comptable_static.Where(x => x.Pc_poste == id).FirstOrDefault();
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", e.ToString(), false, true);
                return null;
            }
        }

        /// <summary>
        /// Récupère la liste du plan comptable
        /// </summary>
        /// <param name="force">force est à true si on veut forcer la récupération des données</param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <param name="m_cancellationToken"></param>
        /// <returns></returns>
        public static async Task<List<PlanComptable>?> RecupererPlanComptableStatic(bool force, IDataService dataService, IDialogService dialogService,CancellationToken m_cancellationToken)
        {
            try
            {
                // Reloads when forced or when the cache is null or empty; otherwise the database
                // is not queried.
                if(force || liste_plan_comptable_static is null || liste_plan_comptable_static.Count() == 0)
                {
                    var req = "select * from plan_comptable  " +
                              " order by pc_poste";

                    var dt = await dataService.QueryDataTableAsync(req, m_cancellationToken);
                    // An empty table returns null and leaves any earlier cache as it was, even
                    // when the reload was forced.
                    if (dt is  null || dt.Rows.Count <= 0)
                    {
                        return null;
                    }
                    // Num_ligne is the row's position plus one, so the account with the lowest
                    // poste gets 1. A null pc_actif becomes an empty string through ToString, and
                    // a null pc_poste makes Convert.ToInt32 throw, which the catch reports.
                    liste_plan_comptable_static = dt.Rows.Cast<DataRow>()
                        .Select((dr) => new { dr, i = dt.Rows.IndexOf(dr) })
                        .Select(a => new PlanComptable
                        {
                           Pc_poste = Convert.ToInt32(a.dr["pc_poste"]),
                            Pc_intitule = a.dr["pc_intitule"].ToString(),
                            Pc_actif = a.dr["pc_actif"].ToString(),
                            Num_ligne = a.i + 1                        
                        }).ToList();

                }

                // Returns the shared list itself, so a caller that edits it changes the cache.
                return liste_plan_comptable_static;

            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", e.ToString(), false, true);
                return null;
            }
        }
        /// <summary>
        /// Does the same load as the overload above, but runs the query without a cancellation
        /// token; the lookup helpers use this overload.
        /// </summary>
        public static async Task<List<PlanComptable>?> RecupererPlanComptableStatic(bool force, IDataService dataService, IDialogService dialogService)
        {
            try
            {
                if (force || liste_plan_comptable_static is null || liste_plan_comptable_static.Count() == 0)
                {
                    var req = "select * from plan_comptable  " +
                              " order by pc_poste";

                    var dt = await dataService.QueryDataTableAsync(req);
                    if (dt is null || dt.Rows.Count <= 0)
                    {
                        return null;
                    }
                    liste_plan_comptable_static = dt.Rows.Cast<DataRow>()
                        .Select((dr) => new { dr, i = dt.Rows.IndexOf(dr) })
                        .Select(a => new PlanComptable
                        {
                            Pc_poste = Convert.ToInt32(a.dr["pc_poste"]),
                            Pc_intitule = a.dr["pc_intitule"].ToString(),
                            Pc_actif = a.dr["pc_actif"].ToString(),
                            Num_ligne = a.i + 1
                        }).ToList();

                }

                return liste_plan_comptable_static;

            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", e.ToString(), false, true);
                return null;
            }
        }


    }
}
