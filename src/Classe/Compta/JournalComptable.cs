/*
 * Represents an accounting journal for an editable list. Jc_actif and IsSelected raise
 * PropertyChanged only when their value actually changes. EstActif exposes the O/N flag as a bool
 * for binding. RecupJournalCompta reads journal_comptable into a DataTable, builds one object per
 * row numbered from 1 in intitule order, and can drop inactive journals.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BraleZo.Siteweb.Interfaces;
using MudBlazor;
using System.Data;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Classe.Divers;
using System.Threading;

namespace BraleZo.Siteweb.Classe.Compta;

public class JournalComptable : IParentComptable
{
    public string Jc_code { get; set; }
    public string Jc_intitule { get; set; }
    /// <summary>
    /// RecupJournalCompta does not set this or the two editing flags below, so they start false.
    /// </summary>
    public bool m_contient_ecritures { get; set; }

    private string _jc_actif;
    public string Jc_actif
    {
        get => _jc_actif;
        set
        {
            if (_jc_actif != value)
            {
                _jc_actif = value;
                OnPropertyChanged(nameof(Jc_actif));
            }
        }
    }

    public int Num_ligne { get; set; }

    // Ce champ n'est pas en base : property uniquement pour le binding 👇
    public bool EstActif
    {
        // Only "N" means inactive. For example, "O" gives true, an empty string gives true, null
        // gives true and "N" gives false.
        get => Jc_actif != "N" || Jc_actif == null;
        // Writing goes through Jc_actif, so the change notification fires.
        set => Jc_actif = value ? "O" : "N";
    }


    // booléens pour un tableau de journaux comptables éditable
    public bool m_nouveau_journal { get; set; }
    public bool m_modification_en_cours { get; set; }


    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static async Task<List<JournalComptable>?> RecupJournalCompta(bool actif_uniqt, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
    {
        try
        {
            string st = @"SELECT * from journal_comptable
                               ORDER BY jc_intitule ASC";

            // Code pour tout récupérer les journaux sur la base de donnée
            DataTable? dt = await dataService.QueryDataTableAsync(st, m_cancellationToken);
            // An empty table yields null rather than an empty list.
            if (dt == null || dt.Rows.Count <= 0)
                return null;

            // Transformation directe en liste d’objets
            List<JournalComptable> Liste_des_jc = dt.Rows
                .Cast<DataRow>()
                .Select((dr, i) => new { dr, i })
                .Select(a => new JournalComptable
                {
                    Jc_code = a.dr["jc_code"].ToString(),
                    Jc_intitule = a.dr["jc_intitule"].ToString(),
                    Jc_actif = a.dr["jc_actif"].ToString(),
                    Num_ligne = a.i + 1
                })
                .ToList();

            // recup que les actifs 
            if (actif_uniqt)
            {
                // Num_ligne was assigned before this filter, so numbers can have gaps. For
                // example, three rows with the second inactive keep numbers 1 and 3.
                Liste_des_jc = Liste_des_jc.Where(x => x.Jc_actif == null || x.Jc_actif != "N").ToList();
            }
            return Liste_des_jc;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            return null;
        }
    }
}
