/*
 * A MudBlazor dialog for editing a list of accounting entries that the caller passes in, where
 * each row has one amount and a side flag, "D" or "C". Rows can be added or removed, their amounts
 * edited, and their account picked from a nested chart-of-accounts dialog by pressing Enter.
 * Confirming closes the dialog with the same list only when debits minus credits equals zero.
 * Navigating away or disposing the component detaches the navigation handler and cancels and
 * releases the cancellation source.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Routing;

namespace BraleZo.Siteweb.Components.Dialog.Compta { 

    public partial class DialogModifEcritureJournal : ComponentBase, IDisposable
    {
        private CancellationTokenSource? canc;

        #region "Initialisation de la page"

        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // This subscription is removed again in FermerPage, which runs on navigation and
                // on disposal.
                NavigationManager.LocationChanged += OnLocationChanged;
                ChargerPage();
            }
            catch (Exception ex)
            { await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false); }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (!firstRender)
                    return;

            }
            catch (Exception ex)
            { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false); }
        }

        /// <summary>
        /// Leaving the current location releases the dialog's navigation handler and cancellation
        /// source, just as disposal does.
        /// </summary>
        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try { FermerPage(); }
            catch (Exception ex)
            { await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false); }
        }

        public async void Dispose()
        {
            try { FermerPage(); }
            catch (Exception ex)
            { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false); }
        }

        /// <summary>
        /// This can run twice, once from OnLocationChanged and once from Dispose. Setting the
        /// source to null makes the second call skip the cancel-and-dispose block. Removing a
        /// handler that is already gone has no effect.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Vérifier si le CancellationTokenSource n'est pas déjà annulé
                        if (!m_cancellationToken.IsCancellationRequested)
                        {
                            // Vérifier si le CancellationTokenSource n'est pas déjà annulé
                            if (!m_cancellationToken.Token.IsCancellationRequested)
                            {
                                // Annuler la tâche si elle est en cours
                                m_cancellationToken.Cancel();
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Ignorer si déjà disposé
                    }

                    // Disposal runs even when cancellation threw ObjectDisposedException, and the
                    // field is then cleared so later calls see null.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

            }
            catch (Exception ex)
            { await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false); }
        }
        #endregion

        #region "Chargement"


        private bool m_isloading = false;


        /// <summary>
        /// Each assignment triggers StateHasChanged, so setting the flag to true and then back to
        /// false re-renders the component both times.
        /// </summary>
        private bool m_isLoading
        {
            get { return m_isloading; }
            set
            {
                m_isloading = value;
                StateHasChanged();
            }
        }

        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
            }
            finally
            {
                m_isLoading = false;
            }
        }

        #endregion

        /// <summary>
        /// Cancelled and disposed by FermerPage when the dialog closes or the user navigates away.
        /// </summary>
        private CancellationTokenSource? m_cancellationToken;

        [CascadingParameter] MudDialogInstance MudDialog { get; set; }

        /// <summary>
        /// Rows are added, removed and changed directly in this list, which is the same list the
        /// caller passed in. Confirmer returns this same list.
        /// </summary>
        [Parameter] public List<EcritureComptable>? m_liste_ecriture_param { get; set; }

        private MudTextField<int?> newPosteRef;


        #region "Page Web"

        /// <summary>
        /// The new row has no account number and a zero amount, so it does not change the
        /// debit/credit balance until an amount is entered.
        /// </summary>
        private void AjoutNouvelleLigne()
        {
            try
            {
                EcritureComptable ecriture = new EcritureComptable()
                {
                    Ec_poste= null,
                    Pc_intitule=string.Empty,
                    Ec_libelle=string.Empty,
                    Ec_ref=string.Empty,
                    Ec_montant=0
                };

                // Ajouter à la liste
                m_liste_ecriture_param.Add(ecriture);

                // Déclencher l'autofocus
                InvokeAsync(async () =>
                {
                    // Attendre un rendu de l'UI
                    await Task.Delay(100);

                    // Donner le focus au nouveau champ
                    await newPosteRef.FocusAsync();
                });
            }
            catch (Exception ex)
            { ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false); }
        }

        /// <summary>
        /// Only the Enter key opens the account picker, which receives the row's current Ec_poste
        /// as its starting value.
        /// </summary>
        private async void OnKeyUp(KeyboardEventArgs args, EcritureComptable context)
        {
            if (args.Key == "Enter")
            {
                var value = context.Ec_poste;

                DialogParameters parameters = new DialogParameters();
                parameters.Add("m_afficheOption", false);
                parameters.Add("m_valeur", context.Ec_poste);
                var dialogReference = await DialogService.ShowAsync<DialogPlanComptable>("Selection d'un compte", parameters, new DialogOptions
                {
                    BackdropClick = false,
                    CloseButton = true,
                    MaxWidth = MaxWidth.ExtraLarge,
                    FullWidth = true
                });
                var result = await dialogReference.GetReturnValueAsync<(PlanComptable Conge, IEnumerable<PlanComptable> Compte, IEnumerable<PlanComptable> Tiers, ExerciceComptable RecCompte)?>();
                // When the picker returns no value, the row is left unchanged. Otherwise only the
                // Pc_poste of the first tuple element is copied into the row.
                if (result.HasValue)
                {

                    context.Ec_poste= result.Value.Conge.Pc_poste;
                    
                }
                StateHasChanged();

            }
        }
        private async void SupprimeEcriture(EcritureComptable ecriture)
        {
            try
            {
                List<EcritureComptable> m_liste_ecriture =  m_liste_ecriture_param;

                // This is the net balance, debits minus credits. Rows whose side is neither "D"
                // nor "C" are left out. For example, debits 150 and credits 100 give 50.
                decimal totalDebit = m_liste_ecriture.Where(m => m.Ec_deb_cred == "D").ToList().Sum(e => e.Ec_montant) - m_liste_ecriture.Where(m => m.Ec_deb_cred == "C").Sum(e => e.Ec_montant);
                if (ecriture.Ec_deb_cred == "D")
                {
                    // Removal is allowed only if the remaining rows balance. With a net of 50,
                    // removing a 50 debit leaves 0 and is allowed, while removing a 30 debit
                    // leaves 20 and is refused.
                    if (totalDebit - ecriture.Ec_montant != 0)
                    {
                        await DialogService.ShowMessageBox("Erreur", "Total débit différent de Total crédit. "+"ECRITURE NON EQUILIBRE");
                        return;
                    }
                    m_liste_ecriture.Remove(ecriture);
                }
                else
                {
                    // Removing a credit raises the net by its amount. With a net of -40, removing
                    // a 40 credit leaves 0.
                    if (totalDebit + ecriture.Ec_montant !=0)
                    {
                        await DialogService.ShowMessageBox("Erreur", "Total débit différent de Total crédit. " + "ECRITURE NON EQUILIBRE");
                        return;
                    }
                    m_liste_ecriture.Remove(ecriture);
                }
            }
            catch (Exception ex)
            { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false); }
        }

        private void OnDebitChanged(EcritureComptable ecriture, string inputValue)
        {
            try
            {
                // The dot is turned into a comma before parsing with the current culture, so
                // "12.5" is read as "12,5". If parsing fails, the row keeps its previous amount
                // and side.
                if (decimal.TryParse(inputValue.Replace(".", ","), out decimal montant))
                {
                    ecriture.Ec_montant = montant;
                    // A row holds one amount and one side, so entering a debit moves the whole
                    // amount to the debit side and replaces any credit the row had.
                    ecriture.Ec_deb_cred = "D";
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            { ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false); }
        }

        private void OnCreditChanged(EcritureComptable ecriture, string inputValue)
        {
            try
            {
                if (decimal.TryParse(inputValue.Replace(".", ","), out decimal montant))
                {
                    ecriture.Ec_montant = montant;
                    // This mirrors OnDebitChanged: entering a credit sets the side to "C" and
                    // replaces any debit amount.
                    ecriture.Ec_deb_cred = "C";
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            { ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false); }
        }

        private async void Confirmer()
        {
            try
            {
                decimal totalDebit = m_liste_ecriture_param.Where(x => x.Ec_deb_cred == "D").Sum(x => x.Ec_montant) - m_liste_ecriture_param.Where(x => x.Ec_deb_cred == "C").Sum(x => x.Ec_montant);

                // An empty list, or one with only zero amounts, also has a net of 0 and closes the
                // dialog. When the entries do not balance, the dialog stays open and shows a
                // message.
                if (totalDebit.Equals(0))
                {
                    MudDialog.Close(DialogResult.Ok(m_liste_ecriture_param));
                    return;
                }
                await DialogService.ShowMessageBox("Erreur", "Total débit différent de Total crédit. " + "ECRITURE NON EQUILIBRE");

            }
            catch (Exception ex)
            { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false); }
        }

        private void Annuler()
        {
            // Cancelling does not undo changes already made to the row objects or to the shared
            // list.
            MudDialog.Cancel();
        }
        #endregion
    }
}
