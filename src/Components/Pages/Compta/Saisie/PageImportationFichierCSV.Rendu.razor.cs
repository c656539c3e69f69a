/*
 * Builds the CSV import page by hand with a RenderTreeBuilder instead of Razor markup: a title, a
 * panel that shows either the general or the options section, a vertical pair of buttons that
 * switch between them, the grid of imported entries, an optional loading overlay and a style
 * block. The helper fragments ChampTexte, ChampNombre, CaseACocher and BoutonOk wrap inputs bound
 * to the page's fields through setter lambdas and expressions, and the column-mapping fields also
 * call ConfigModif after each change. The grid reads the same fields: the mapping fields decide
 * which optional columns are visible, and the option fields decide how dates and amounts are
 * shown. Because every callback is created with this page as receiver, each change re-renders the
 * whole tree, so the grid follows the inputs without explicit refresh calls.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using System.Data;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using System;
using Syncfusion.Blazor.Navigations;

namespace BraleZo.Siteweb.Components.Pages.Compta.Saisie
{
    /// <summary>
    /// The page's markup, moved from the older PageImportationFichierCSV.AncienneVersion.razor.cs
    /// (which stays out of the build) and bound to the members of the current parts.
    /// </summary>
    public partial class PageImportationFichierCSV
    {
        /// <summary>
        /// Sequence numbers are literal constants per call site, and the renderer diffs frames by
        /// them, so they must stay fixed and unique within this method; nested fragments and
        /// regions each start their own numbering at 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // PageTitle sets the browser tab title from its child content.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titre => titre.AddContent(0, "Importation CSV")));
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", Constantes.m_padding_normal);
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "id", "rowElement");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "container-bralezo");
            builder.AddAttribute(8, "style", "display:flex;");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col-11");
            builder.AddAttribute(11, "style", "font-size:" + Constantes.m_font_size_normal + ";");
            // Only "general" and "options" render anything; any other value of activeSection
            // leaves the left column empty. The two branches use different sequence numbers, so
            // switching makes the diff replace the section rather than patch one into the other.
            if (activeSection == "general")
            {
                builder.AddContent(12, (RenderFragment)AfficherSectionGenerale);
            }
            else if (activeSection == "options")
            {
                builder.AddContent(13, (RenderFragment)AfficherSectionOptions);
            }
            builder.CloseElement();

            // Boutons de navigation entre les sections
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "col-1 align-content-center");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "text-center");
            builder.AddAttribute(18, "role", "tablist");
            builder.AddAttribute(19, "aria-orientation", "vertical");
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "btn btn-theme btn-tab");
            // The callback has this page as receiver, so after SwitchSection runs the page
            // re-renders and the branch above picks the new section.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchSection("general")));
            builder.AddContent(23, "Général");
            builder.CloseElement();
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "btn btn-theme btn-tab");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchSection("options")));
            builder.AddContent(27, "+ d'options");
            builder.CloseElement();
            // These four closes end, in order, the tablist div, the col-1 div, the flex container
            // and rowElement; the grid container opened next is therefore a sibling of rowElement
            // inside the padded outer div closed at the end.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "id", "gridContainer");
            builder.AddAttribute(30, "style", "display: flex; flex-direction: column;");
            builder.AddContent(31, (RenderFragment)AfficherGrille);
            builder.CloseElement();
            builder.CloseElement();

            // The overlay is fixed over the whole viewport with a z-index of 1000, so while
            // m_isLoading is true it sits above the page and takes every click until the flag is
            // cleared and the page re-renders.
            if (m_isLoading)
            {
                builder.AddMarkupContent(32, "<div style=\"position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;\"><div class=\"spinner-border texte-color-theme-background\" role=\"status\"><span class=\"visually-hidden\">Chargement...</span></div></div>");
            }

            // The class names tag-C, pbm and doublons give grid rows their background colour, so a
            // row only changes colour if it carries exactly one of these names.
            builder.AddMarkupContent(33, "<style>\n    .btn-tab {\n        margin: 5px auto;\n        width: 100%;\n    }\n\n    #gridContainer {\n        overflow-y: auto; /* Pour éviter tout dépassement */\n        max-height: 100%; /* Limiter la hauteur */\n    }\n\n    /* DEBUT => Couleur de fond des lignes de la grid */\n    .tag-C {\n        background-color: yellow;\n    }\n\n    .pbm {\n        background-color: lightcoral;\n    }\n\n    .doublons {\n        background-color: darkorange;\n    }\n    /* FIN => Couleur de fond des lignes de la grid */\n</style>");
        }

        // DEBUT => Section générale : choix du journal, import du fichier et paramétrage des colonnes
        private void AfficherSectionGenerale(RenderTreeBuilder builder)
        {
            // The journal selector binds a JournalComptable object, not a code; ValueChanged keeps
            // m_comboBox_journal_selectionne in step, and OnComboBox_Journal_ValueSelect is
            // registered separately through ComboBoxEvents for the selection event.
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "mr-4");
            builder.AddContent(2, "Journal:");
            builder.OpenComponent<SfComboBox<JournalComptable, JournalComptable>>(3);
            builder.AddAttribute(4, "DataSource", m_liste_journaux_comptables);
            builder.AddAttribute(5, "Width", "300px");
            builder.AddAttribute(6, "Value", m_comboBox_journal_selectionne);
            builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<JournalComptable>(this, (JournalComptable valeur) => { m_comboBox_journal_selectionne = valeur; }));
            // InputBase-style components need ValueExpression to identify the bound field; the
            // null-forgiving operator only silences the nullable warning for an unselected
            // journal.
            builder.AddAttribute(8, "ValueExpression", (Expression<Func<JournalComptable>>)(() => m_comboBox_journal_selectionne!));
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(combo =>
            {
                combo.OpenComponent<ComboBoxFieldSettings>(0);
                // Syncfusion resolves these strings by property name on JournalComptable, so they
                // must match those property names exactly or the list shows empty entries.
                combo.AddAttribute(1, "Value", "Jc_code");
                combo.AddAttribute(2, "Text", "Jc_intitule");
                combo.CloseComponent();
                combo.OpenComponent<ComboBoxEvents<JournalComptable, JournalComptable>>(3);
                combo.AddAttribute(4, "OnValueSelect", EventCallback.Factory.Create<SelectEventArgs<JournalComptable>>(this, OnComboBox_Journal_ValueSelect));
                combo.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // The label carries the button styling and points at the hidden InputFile through the
            // for/id pair, so a click on the label opens the browser's file dialog.
            builder.OpenElement(10, "label");
            builder.AddAttribute(11, "for", "inputFile");
            builder.AddAttribute(12, "class", "btn btn-theme");
            builder.OpenComponent<InputFile>(13);
            builder.AddAttribute(14, "id", "inputFile");
            builder.AddAttribute(15, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImporterFichier));
            builder.AddAttribute(16, "class", "d-none");
            // accept only filters what the file picker offers; ImporterFichier still receives
            // whatever file the user finally chooses.
            builder.AddAttribute(17, "accept", ".csv,.xlsx,.xls, .ods");
            builder.CloseComponent();
            builder.AddContent(18, "Sélectionner le fichier");
            builder.CloseElement();

            builder.OpenComponent<SfButton>(19);
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnregistrerLignes));
            builder.AddAttribute(21, "class", "btn-theme");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Enregistrer les lignes")));
            builder.CloseComponent();

            builder.AddMarkupContent(23, "<div class=\"separator\"></div>");
            builder.AddMarkupContent(24, "<label>Paramétrage des colonnes: Pour chaque colonne, renseignez la lettre ou l'index de cette colonne (l'index de la 1er colonne est 'A' ou '1'. Laisser vide si la colonne n'existe pas dans le fichier)</label>");
            builder.AddMarkupContent(25, "<div class=\"separator\"></div>");

            // Each mapping field takes a column letter or a 1-based index, per the instruction
            // label above; all of them pass true for sauvegarder, so every edit is assigned first
            // and then ConfigModif runs.
            AjouterLibelle(builder, 26, "input_journal", "Journal:", ChampTexte("input_journal", "1", m_colonne_journal, v => m_colonne_journal = v, () => m_colonne_journal, true));
            AjouterLibelle(builder, 27, "input_date", "Date: ", ChampTexte("input_date", "1", m_colonne_date, v => m_colonne_date = v, () => m_colonne_date, true));
            AjouterLibelle(builder, 28, "input_libelle", "Libellé: ", ChampTexte("input_libelle", "1", m_colonne_libelle, v => m_colonne_libelle = v, () => m_colonne_libelle, true));
            AjouterLibelle(builder, 29, "input_ref", "Référence: ", ChampTexte("input_ref", "1", m_colonne_reference, v => m_colonne_reference = v, () => m_colonne_reference, true));
            AjouterLibelle(builder, 30, "input_debit", "Debit: ", ChampTexte("input_debit", "1", m_colonne_debit, v => m_colonne_debit = v, () => m_colonne_debit, true));
            AjouterLibelle(builder, 31, "input_credit", "Crédit: ", ChampTexte("input_credit", "1", m_colonne_credit, v => m_colonne_credit = v, () => m_colonne_credit, true));
            AjouterLibelle(builder, 32, "input_compte", "Compte: ", ChampTexte("input_compte", "1", m_colonne_compte, v => m_colonne_compte = v, () => m_colonne_compte, true));
            AjouterLibelle(builder, 33, "input_partie", "Contrepartie: ", ChampTexte("input_partie", "1", m_colonne_contrepartie, v => m_colonne_contrepartie = v, () => m_colonne_contrepartie, true));
            builder.AddMarkupContent(34, "<div class=\"separator\"></div>");
            // The intitulé field needs extra text after the input, so it passes a fragment instead
            // of the bare ChampTexte result; both pieces end up inside the same label.
            AjouterLibelle(builder, 35, "input_intitule", "Intitulé: ", contenu =>
            {
                contenu.AddContent(0, ChampTexte("input_intitule", "1", m_colonne_intitule, v => m_colonne_intitule = v, () => m_colonne_intitule, true));
                contenu.AddContent(1, " (compte à créer)");
            });
            AjouterLibelle(builder, 36, "input_let", "Lettrage: ", ChampTexte("input_let", "1", m_colonne_lettrage, v => m_colonne_lettrage = v, () => m_colonne_lettrage, true));
            AjouterLibelle(builder, 37, "input_auxi", "Compte auxi: ", ChampTexte("input_auxi", "1", m_colonne_auxi, v => m_colonne_auxi = v, () => m_colonne_auxi, true));
            AjouterLibelle(builder, 38, "input_cd", "C/D: ", ChampTexte("input_cd", "1", m_valeur_CD, v => m_valeur_CD = v, () => m_valeur_CD, true));
            // The divisor is a nullable number with a browser minimum of 0; it is saved like the
            // mapping fields and read by AfficherMontant on every render of the debit and credit
            // cells.
            AjouterLibelle(builder, 39, "input_div", "Diviser montant:", ChampNombre("input_div", "0", m_valeur_diviser_montant, v => m_valeur_diviser_montant = v, () => m_valeur_diviser_montant, true));
        }
        // FIN => Section générale : choix du journal, import du fichier et paramétrage des colonnes

        // DEBUT => Section options : colonnes supplémentaires et modifications en masse
        private void AfficherSectionOptions(RenderTreeBuilder builder)
        {
            // Fields here pass false for sauvegarder, except the two FEC columns, so most options
            // live only in the page's fields; the replacement and shortening rows act only when
            // their OK button calls the matching method.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class");

            // minimum becomes a plain min attribute on the text input, and size 3 widens the box
            // for a multi-character value.
            AjouterLibelle(builder, 2, "input_num", "Num ecr fec: ", ChampTexte("input_num", "3", m_colonne_num_ecr_fec, v => m_colonne_num_ecr_fec = v, () => m_colonne_num_ecr_fec, true, minimum: "1"));
            AjouterLibelle(builder, 3, "input_date_val", "Date valide fec: ", ChampTexte("input_date_val", "3", m_colonne_date_valide_fec, v => m_colonne_date_valide_fec = v, () => m_colonne_date_valide_fec, true));
            AjouterLibelle(builder, 4, "input_lib", "Colonne lib: ", ChampTexte("input_lib", "1", m_colonne_lib, v => m_colonne_lib = v, () => m_colonne_lib, false));
            // CaseACocher never calls ConfigModif, so this checkbox only changes
            // m_bloquer_centralisateur in memory.
            AjouterLibelle(builder, 5, "input_central", "Bloquer centralisateur: ", CaseACocher("input_central", m_bloquer_centralisateur, v => m_bloquer_centralisateur = v, () => m_bloquer_centralisateur));
            builder.AddMarkupContent(6, "<div class=\"separator\"></div>");
            AjouterLibelle(builder, 7, "input_affect_num", "Affecter numcli (visible): ", contenu =>
            {
                // A null size omits the size attribute, leaving the browser's default input width
                // for free text.
                contenu.AddContent(0, ChampTexte("input_affect_num", null, m_affecter_num_cli, v => m_affecter_num_cli = v, () => m_affecter_num_cli, false));
                contenu.AddContent(1, BoutonOk(AffecterNumCli));
            });
            AjouterLibelle(builder, 8, "input_code", "Colonne code: ", ChampTexte("input_code", "1", m_colonne_code, v => m_colonne_code = v, () => m_colonne_code, false));
            AjouterLibelle(builder, 9, "input_racc_libelle", "Raccourcir libellé à: ", contenu =>
            {
                contenu.AddContent(0, ChampNombre("input_racc_libelle", "1", m_raccoucir_libelle_valeur, v => m_raccoucir_libelle_valeur = v, () => m_raccoucir_libelle_valeur, false));
                contenu.AddContent(1, BoutonOk(RaccourcirLib));
            });
            builder.AddMarkupContent(10, "<div class=\"separator\"></div>");
            AjouterLibelle(builder, 11, "input_intitule_taille", "Intitulé: ", contenu =>
            {
                contenu.AddContent(0, ChampNombre("input_intitule_taille", "1", m_intitule_taille_valeur, v => m_intitule_taille_valeur = v, () => m_intitule_taille_valeur, false));
                contenu.AddContent(1, BoutonOk(RaccourcirIntitule));
            });
            AjouterLibelle(builder, 12, "input_racc_ref", "Raccourcir refs à: ", contenu =>
            {
                contenu.AddContent(0, ChampNombre("input_racc_ref", "1", m_raccoucir_ref_valeur, v => m_raccoucir_ref_valeur = v, () => m_raccoucir_ref_valeur, false));
                contenu.AddContent(1, BoutonOk(RaccourcirRefs));
            });
            // A null label text adds no content, so the checkbox comes first and its caption
            // follows it; toggling m_format_date_AAAAMMJJ re-renders and switches every date cell
            // through AfficherDate.
            AjouterLibelle(builder, 13, "input_format_date", null, contenu =>
            {
                contenu.AddContent(0, CaseACocher("input_format_date", m_format_date_AAAAMMJJ, v => m_format_date_AAAAMMJJ = v, () => m_format_date_AAAAMMJJ));
                contenu.AddContent(1, " Format date AAAAMMJJ");
            });
            builder.AddMarkupContent(14, "<div class=\"separator\"></div>");
            AjouterLibelle(builder, 15, "input_remp_code", "Remplacer code journal: ", contenu =>
            {
                contenu.AddContent(0, ChampTexte("input_remp_code", null, m_remplacer_code_journal, v => m_remplacer_code_journal = v, () => m_remplacer_code_journal, false));
                contenu.AddContent(1, " en ");
                // An empty string is not null, so this field still emits a size attribute, with an
                // empty value.
                contenu.AddContent(2, ChampTexte("m_remplacer_code_journal_nouveau", "", m_remplacer_code_journal_nouveau, v => m_remplacer_code_journal_nouveau = v, () => m_remplacer_code_journal_nouveau, false));
                contenu.AddContent(3, BoutonOk(ChangerCodeJournal));
            });
            AjouterLibelle(builder, 16, "input_remp_compte", "Remplacer compte: ", contenu =>
            {
                // Both account fields strip non-digits in the browser, matching the integer
                // Ec_poste column that ModifCompte works on.
                contenu.AddContent(0, ChampTexte("input_remp_compte", null, m_remplacer_compte, v => m_remplacer_compte = v, () => m_remplacer_compte, false, chiffresSeulement: true));
                contenu.AddContent(1, " en ");
                contenu.AddContent(2, ChampTexte("m_remplacer_compte_nouveau", "", m_remplacer_compte_nouveau, v => m_remplacer_compte_nouveau = v, () => m_remplacer_compte_nouveau, false, chiffresSeulement: true));
                contenu.AddContent(3, BoutonOk(ModifCompte));
            });
            builder.AddMarkupContent(17, "<div class=\"separator\"></div>");
            AjouterLibelle(builder, 18, "input_remp_ref", "Remplacer ref: ", contenu =>
            {
                contenu.AddContent(0, ChampTexte("input_remp_ref", null, m_remplacer_ref, v => m_remplacer_ref = v, () => m_remplacer_ref, false));
                contenu.AddContent(1, " en ");
                // A null id leaves the second field without an id, so the label's for attribute
                // only reaches the first field of the pair.
                contenu.AddContent(2, ChampTexte(null, null, m_remplacer_ref_nouveau, v => m_remplacer_ref_nouveau = v, () => m_remplacer_ref_nouveau, false));
                contenu.AddContent(3, BoutonOk(ModifRef));
            });
            AjouterLibelle(builder, 19, "input_remp_lib", "Remplacer lib: ", contenu =>
            {
                contenu.AddContent(0, ChampTexte("input_remp_lib", null, m_remplacer_lib, v => m_remplacer_lib = v, () => m_remplacer_lib, false));
                contenu.AddContent(1, " en ");
                contenu.AddContent(2, ChampTexte(null, null, m_remplacer_lib_nouveau, v => m_remplacer_lib_nouveau = v, () => m_remplacer_lib_nouveau, false));
                contenu.AddContent(3, BoutonOk(ModifLib));
            });

            builder.CloseElement();
        }
        // FIN => Section options : colonnes supplémentaires et modifications en masse

        private void AjouterLibelle(RenderTreeBuilder builder, int sequence, string pour, string? texte, RenderFragment contenu)
        {
            // The region gives each call its own sequence scope, so the inner numbers 0..4 can
            // repeat across calls.
            builder.OpenRegion(sequence);
            // Wraps any content in a label with the given for target and optional text; callers
            // pass distinct outer sequence numbers because the region numbering restarts inside.
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "mr-4");
            builder.AddAttribute(2, "for", pour);
            builder.AddContent(3, texte);
            builder.AddContent(4, contenu);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The fragment captures valeur at render time; each re-render builds a new fragment with
        /// the current field value. Optional attributes are skipped rather than renumbered, so
        /// their sequence slots stay stable whichever options a call uses.
        /// </summary>
        private RenderFragment ChampTexte(string? id, string? taille, string valeur, Action<string> affecter, Expression<Func<string>> expression, bool sauvegarder, bool chiffresSeulement = false, string? minimum = null) => builder =>
        {
            builder.OpenComponent<InputText>(0);
            if (id != null)
            {
                builder.AddAttribute(1, "id", id);
            }
            if (taille != null)
            {
                builder.AddAttribute(2, "size", taille);
            }
            if (minimum != null)
            {
                builder.AddAttribute(3, "min", minimum);
            }
            builder.AddAttribute(4, "class", "border border-1 text-center");
            if (chiffresSeulement)
            {
                // Non-digits are stripped in the browser as the user types. The server still
                // receives whatever is bound.
                builder.AddAttribute(5, "oninput", "this.value = this.value.replace(/[^0-9]/g, '')");
            }
            builder.AddAttribute(6, "Value", valeur);
            builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string nouvelleValeur) =>
            {
                // The new value is assigned before ConfigModif is awaited, so the saved
                // configuration already includes it; ConfigModif is awaited inside the callback,
                // so the page re-renders after the save completes.
                affecter(nouvelleValeur);
                // Mapping fields save the configuration on every change; option fields pass false
                // and are not saved.
                if (sauvegarder)
                {
                    await ConfigModif();
                }
            }));
            // Value, ValueChanged and ValueExpression together form the binding; the expression
            // must point at the same field the setter writes.
            builder.AddAttribute(8, "ValueExpression", expression);
            builder.CloseComponent();
        };

        /// <summary>
        /// Binds an int? so that clearing the box yields null rather than 0; the width is always 3
        /// and the browser drops non-digits, so a minus sign or decimal point cannot be typed.
        /// </summary>
        private RenderFragment ChampNombre(string id, string minimum, int? valeur, Action<int?> affecter, Expression<Func<int?>> expression, bool sauvegarder) => builder =>
        {
            builder.OpenComponent<InputNumber<int?>>(0);
            builder.AddAttribute(1, "id", id);
            builder.AddAttribute(2, "size", "3");
            builder.AddAttribute(3, "min", minimum);
            builder.AddAttribute(4, "class", "border border-1 text-center");
            builder.AddAttribute(5, "oninput", "this.value = this.value.replace(/[^0-9]/g, '')");
            builder.AddAttribute(6, "Value", valeur);
            builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<int?>(this, async (int? nouvelleValeur) =>
            {
                // The same assign-then-save order as in ChampTexte applies here.
                affecter(nouvelleValeur);
                if (sauvegarder)
                {
                    await ConfigModif();
                }
            }));
            builder.AddAttribute(8, "ValueExpression", expression);
            builder.CloseComponent();
        };

        /// <summary>
        /// The Label is empty because callers place their own text beside the box; CheckedChanged
        /// assigns through affecter with no save step.
        /// </summary>
        private RenderFragment CaseACocher(string id, bool valeur, Action<bool> affecter, Expression<Func<bool>> expression) => builder =>
        {
            builder.OpenComponent<SfCheckBox<bool>>(0);
            builder.AddAttribute(1, "Label", "");
            builder.AddAttribute(2, "id", id);
            builder.AddAttribute(3, "Checked", valeur);
            builder.AddAttribute(4, "CheckedChanged", EventCallback.Factory.Create<bool>(this, affecter));
            builder.AddAttribute(5, "CheckedExpression", expression);
            builder.CloseComponent();
        };

        /// <summary>
        /// Wraps a synchronous Action as the click handler of an OK button; the page re-renders
        /// after the action returns, so grid changes made by the action show at once.
        /// </summary>
        private RenderFragment BoutonOk(Action action) => builder =>
        {
            builder.OpenComponent<SfButton>(0);
            builder.AddAttribute(1, "class", "btn-theme mx-1");
            builder.AddAttribute(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "OK")));
            builder.CloseComponent();
        };

        // DEBUT => Grille des écritures importées
        private void AfficherGrille(RenderTreeBuilder builder)
        {
            // The grid renders directly from m_liste_ecritures; with paging off every entry is in
            // one scrolling table, and the gridContainer style lets that table scroll vertically.
            builder.OpenComponent<SfGrid<EcritureComptable>>(0);
            builder.AddAttribute(1, "ID", "grid");
            builder.AddAttribute(2, "DataSource", m_liste_ecritures);
            builder.AddAttribute(3, "Height", "100%");
            builder.AddAttribute(4, "Width", "100%");
            builder.AddAttribute(5, "AllowFiltering", true);
            builder.AddAttribute(6, "AllowSorting", true);
            builder.AddAttribute(7, "AllowResizing", true);
            builder.AddAttribute(8, "AllowPaging", false);
            builder.AddAttribute(9, "GridLines", GridLine.Both);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(grille =>
            {
                grille.OpenComponent<GridFilterSettings>(0);
                // Excel-type filtering gives each column header a checkbox list of its distinct
                // values.
                grille.AddAttribute(1, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                grille.CloseComponent();

                grille.OpenComponent<GridEditSettings>(2);
                // With the confirmation dialog off, batch saves and deletes proceed without asking
                // the user first.
                grille.AddAttribute(3, "ShowConfirmDialog", false);
                grille.AddAttribute(4, "AllowEditing", true);
                grille.AddAttribute(5, "AllowDeleting", true);
                // Batch mode keeps cell edits in the grid until they are saved. OnCellSave then
                // reruns the checks.
                grille.AddAttribute(6, "Mode", EditMode.Batch);
                grille.CloseComponent();

                grille.OpenComponent<GridEvents<EcritureComptable>>(7);
                // RowBound, CustomizeCell, OnCellEdit and OnCellSaveHandler are attached here as
                // the grid's row, cell and editing hooks.
                grille.AddAttribute(8, "RowDataBound", EventCallback.Factory.Create<RowDataBoundEventArgs<EcritureComptable>>(this, RowBound));
                grille.AddAttribute(9, "QueryCellInfo", EventCallback.Factory.Create<QueryCellInfoEventArgs<EcritureComptable>>(this, CustomizeCell));
                grille.AddAttribute(10, "OnCellEdit", EventCallback.Factory.Create<CellEditArgs<EcritureComptable>>(this, OnCellEdit));
                grille.AddAttribute(11, "OnCellSave", EventCallback.Factory.Create<CellSaveArgs<EcritureComptable>>(this, OnCellSaveHandler));
                grille.CloseComponent();

                grille.OpenComponent<GridSelectionSettings>(12);
                // Multiple selection lets several rows be selected at once with Ctrl or Shift.
                grille.AddAttribute(13, "Type", SelectionType.Multiple);
                grille.CloseComponent();

                grille.OpenComponent<GridTemplates>(14);
                grille.AddAttribute(15, "EmptyRecordTemplate", (RenderFragment<EmptyRecordTemplateContext>)(context => modele =>
                {
                    // The list is created empty with the page, so the second message is the one
                    // shown before any import.
                    if (m_liste_ecritures == null)
                    {
                        modele.AddMarkupContent(0, "<span>Aucun fichier n'a été importé.</span>");
                    }
                    else
                    {
                        modele.AddMarkupContent(1, "<span>Aucune ligne n'a été trouvée.</span>");
                    }
                }));
                grille.CloseComponent();

                // The toolbar fragment is added inside the grid's child content, so the grid
                // places it in its own toolbar area.
                grille.AddContent(16, (RenderFragment)AfficherBarreOutils);

                // Contrepartie, lettrage, num ecr, date valide and auxi columns are shown only
                // when their source column is mapped.
                grille.OpenComponent<GridColumns>(17);
                grille.AddAttribute(18, "ChildContent", (RenderFragment)AfficherColonnes);
                grille.CloseComponent();

                grille.OpenComponent<Syncfusion.Blazor.Spinner.SfSpinner>(19);
                // Visible and VisibleChanged form a two-way binding, so the spinner and
                // m_charger_grid stay in step whichever side changes.
                grille.AddAttribute(20, "Visible", m_charger_grid);
                grille.AddAttribute(21, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool valeur) => { m_charger_grid = valeur; }));
                grille.CloseComponent();
            }));
            // The capture must follow the attributes and precede the close; m_grid_ecritures holds
            // the grid instance only after the first render, and is null before that.
            builder.AddComponentReferenceCapture(11, reference => m_grid_ecritures = (SfGrid<EcritureComptable>)reference);
            builder.CloseComponent();
        }

        private void AfficherBarreOutils(RenderTreeBuilder builder)
        {
            // The toolbar holds a single spacer item whose template is the delete button, which
            // pushes the button to the toolbar's far side.
            builder.OpenComponent<Syncfusion.Blazor.Navigations.SfToolbar>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(elements =>
            {
                elements.OpenComponent<Syncfusion.Blazor.Navigations.ToolbarItems>(0);
                elements.AddAttribute(1, "ChildContent", (RenderFragment)(element =>
                {
                    element.OpenComponent<Syncfusion.Blazor.Navigations.ToolbarItem>(0);
                    element.AddAttribute(1, "Type", Syncfusion.Blazor.Navigations.ItemType.Spacer);
                    element.AddAttribute(2, "Template", (RenderFragment)(modele =>
                    {
                        modele.OpenElement(0, "div");
                        modele.OpenComponent<SfButton>(1);
                        modele.AddAttribute(2, "id", "addButton");
                        modele.AddAttribute(3, "class", "btn-theme");
                        modele.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SupprimerEcritureSeletionnee));
                        modele.AddAttribute(5, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Supprimer l'écriture sélectionnée")));
                        modele.CloseComponent();
                        modele.CloseElement();
                    }));
                    element.CloseComponent();
                }));
                elements.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void AfficherColonnes(RenderTreeBuilder builder)
        {
            // Grid editing and deleting locate rows by the primary key, so every entry needs a
            // distinct Num_ligne; the column is read-only so the key cannot be changed in a cell.
            builder.OpenComponent<GridColumn>(0);
            builder.AddAttribute(1, "Field", "Num_ligne");
            builder.AddAttribute(2, "IsPrimaryKey", true);
            builder.AddAttribute(3, "HeaderText", "Ligne");
            builder.AddAttribute(4, "HeaderTextAlign", TextAlign.Center);
            builder.AddAttribute(5, "TextAlign", TextAlign.Center);
            builder.AddAttribute(6, "Visible", true);
            builder.AddAttribute(7, "Width", "90px");
            builder.AddAttribute(8, "MinWidth", "90px");
            builder.AddAttribute(9, "AllowEditing", false);
            builder.CloseComponent();

            AjouterColonne(builder, 10, "Ec_journal", "JO", ColumnType.String, TextAlign.Center, "5%", true);
            // With no Type and no visibility given, the grid's defaults apply; the custom edit
            // template replaces the default editor for the account number.
            AjouterColonne(builder, 11, "Ec_poste", "Compte", null, TextAlign.Center, "7%", null, modeleEdition: context => edition =>
            {
                if (context is EcritureComptable ecriture)
                {
                    edition.OpenElement(0, "input");
                    edition.AddAttribute(1, "type", "text");
                    edition.AddAttribute(2, "class", "form-control");
                    // BindConverter formats the int? as text, and an empty value when the account
                    // is null.
                    edition.AddAttribute(3, "value", BindConverter.FormatValue(ecriture.Ec_poste));
                    // The binder converts the typed text to int? before assigning it to Ec_poste.
                    edition.AddAttribute(4, "oninput", EventCallback.Factory.CreateBinder(this, (int? valeur) => { ecriture.Ec_poste = valeur; }, ecriture.Ec_poste));
                    // Marks the value attribute as updated by the oninput binder, so a re-render
                    // does not overwrite what the user is typing.
                    edition.SetUpdatesAttributeName("value");
                    edition.CloseElement();
                }
            });
            // Intitulé is shown but not editable in the grid.
            AjouterColonne(builder, 12, "Pc_intitule", "Intitulé", ColumnType.String, TextAlign.Center, "15%", true, false);
            AjouterColonne(builder, 13, "Ec_date_ecr", "Date", ColumnType.DateTime, TextAlign.Center, "7%", true, modele: context => cellule =>
            {
                if (context is EcritureComptable ecriture)
                {
                    AfficherDate(cellule, ecriture.Ec_date_ecr);
                }
            });
            AjouterColonne(builder, 14, "Ec_libelle", "Libellé", ColumnType.String, TextAlign.Left, "20%", true, modele: context => cellule =>
            {
                if (context is EcritureComptable ecriture)
                {
                    // white-space: pre keeps leading, trailing and repeated spaces visible, so the
                    // width in the cell matches the length shown in the tooltip.
                    cellule.AddContent(0, InfoBulleTaille("Taille du libellé: ", ecriture.Ec_libelle, "white-space: pre; font-size: " + Constantes.m_font_size_grid + ";"));
                }
            });
            AjouterColonne(builder, 15, "Ec_ref", "Référence", ColumnType.String, TextAlign.Center, "10%", true, modele: context => cellule =>
            {
                if (context is EcritureComptable ecriture)
                {
                    cellule.AddContent(0, InfoBulleTaille("Taille de la référence: ", ecriture.Ec_ref, "font-size: " + Constantes.m_font_size_grid + ";"));
                }
            });
            // The template controls the cell text; the C2 format is still passed to the column for
            // the grid's own use.
            AjouterColonne(builder, 16, "Ec_montant_debit", "Débit", ColumnType.Decimal, TextAlign.Right, "auto", true, false, "C2", context => cellule =>
            {
                if (context is EcritureComptable ecriture)
                {
                    AfficherMontant(cellule, ecriture.Ec_montant_debit);
                }
            });
            AjouterColonne(builder, 17, "Ec_montant_credit", "Crédit", ColumnType.Decimal, TextAlign.Right, "auto", true, false, "C2", context => cellule =>
            {
                if (context is EcritureComptable ecriture)
                {
                    AfficherMontant(cellule, ecriture.Ec_montant_credit);
                }
            });
            AjouterColonne(builder, 18, "Ec_contrepartie", "Contrepartie", ColumnType.String, TextAlign.Center, "auto", !string.IsNullOrEmpty(m_colonne_contrepartie));
            AjouterColonne(builder, 19, "Ec_lettrage", "Lettrage", ColumnType.String, TextAlign.Center, "auto", !string.IsNullOrEmpty(m_colonne_lettrage));
            AjouterColonne(builder, 20, "Ec_num_ecr", "Num ecr.", ColumnType.Integer, TextAlign.Center, "auto", !string.IsNullOrEmpty(m_colonne_num_ecr_fec));
            AjouterColonne(builder, 21, "Ec_date_valid", "Date valide", ColumnType.DateTime, TextAlign.Center, "auto", !string.IsNullOrEmpty(m_colonne_date_valide_fec), modele: context => cellule =>
            {
                if (context is EcritureComptable ecriture && ecriture.Ec_date_valid.HasValue)
                {
                    AfficherDate(cellule, ecriture.Ec_date_valid.Value);
                }
            });
            // The client number column is always visible, whatever the mapping.
            AjouterColonne(builder, 22, "Ec_Client", "N° Client", ColumnType.String, TextAlign.Center, "auto", true);
            AjouterColonne(builder, 23, "Ec_auxilliaire", "Auxi", ColumnType.String, TextAlign.Center, "auto", !string.IsNullOrEmpty(m_colonne_auxi));
            // Visibility here follows the m_pbm flag rather than a mapping field.
            AjouterColonne(builder, 24, "Ec_pbm", "PBM", ColumnType.String, TextAlign.Center, "auto", m_pbm);
            // A duplicate count of 0 leaves the cell blank, so only rows with duplicates show a
            // number.
            AjouterColonne(builder, 25, "Ec_doublons", "Doublons", ColumnType.Integer, TextAlign.Center, "7%", true, modele: context => cellule =>
            {
                if (context is EcritureComptable ecriture && ecriture.Ec_doublons > 0)
                {
                    cellule.AddContent(0, ecriture.Ec_doublons);
                }
            });
        }

        /// <summary>
        /// A null optional argument leaves that attribute out, so the grid keeps its default for
        /// it; visible null means the column's default visibility and modifiable null its default
        /// editing rule. Each column sits in its own region, so inner numbers 0 to 11 repeat safely
        /// across columns.
        /// </summary>
        private void AjouterColonne(RenderTreeBuilder builder, int sequence, string champ, string entete, ColumnType? type, TextAlign alignement, string largeur, bool? visible, bool? modifiable = null, string? format = null, RenderFragment<object>? modele = null, RenderFragment<object>? modeleEdition = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<GridColumn>(0);
            builder.AddAttribute(1, "Field", champ);
            builder.AddAttribute(2, "HeaderText", entete);
            builder.AddAttribute(3, "HeaderTextAlign", TextAlign.Center);
            if (type != null)
            {
                builder.AddAttribute(4, "Type", type.Value);
            }
            if (format != null)
            {
                builder.AddAttribute(5, "Format", format);
            }
            builder.AddAttribute(6, "TextAlign", alignement);
            builder.AddAttribute(7, "Width", largeur);
            if (visible != null)
            {
                builder.AddAttribute(8, "Visible", visible.Value);
            }
            if (modifiable != null)
            {
                builder.AddAttribute(9, "AllowEditing", modifiable.Value);
            }
            if (modele != null)
            {
                builder.AddAttribute(10, "Template", modele);
            }
            if (modeleEdition != null)
            {
                builder.AddAttribute(11, "EditTemplate", modeleEdition);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The tooltip shows the caption followed by the character count. For example, a libellé of
        /// "VIR SEPA" shows "Taille du libellé: 8". Length counts UTF-16 units, spaces included.
        /// </summary>
        private RenderFragment InfoBulleTaille(string texteTaille, string valeur, string style) => builder =>
        {
            builder.OpenComponent<Syncfusion.Blazor.Popups.SfTooltip>(0);
            builder.AddAttribute(1, "Position", Syncfusion.Blazor.Popups.Position.BottomCenter);
            builder.AddAttribute(2, "ContentTemplate", (RenderFragment)(contenu =>
            {
                contenu.AddContent(0, texteTaille);
                contenu.AddContent(1, valeur.Length);
            }));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(contenu =>
            {
                contenu.OpenElement(0, "span");
                contenu.AddAttribute(1, "style", style);
                contenu.AddContent(2, valeur);
                contenu.CloseElement();
            }));
            builder.CloseComponent();
        };

        /// <summary>
        /// The two branches use different sequence numbers, so toggling the format replaces the
        /// text frame instead of patching it.
        /// </summary>
        private void AfficherDate(RenderTreeBuilder builder, DateTime date)
        {
            if (m_format_date_AAAAMMJJ)
            {
                // yyyyMMdd yields eight digits, year then month then day, with no separators.
                builder.AddContent(0, date.ToString("yyyyMMdd"));
            }
            else
            {
                // The slash in a custom format is the current culture's date separator, so the
                // output follows the server culture rather than always using "/".
                builder.AddContent(1, date.ToString("dd/MM/yyyy"));
            }
        }

        /// <summary>
        /// Null and zero amounts render nothing, which leaves the empty side of each debit/credit
        /// pair blank.
        /// </summary>
        private void AfficherMontant(RenderTreeBuilder builder, decimal? montant)
        {
            if (montant.HasValue && montant.Value != 0)
            {
                decimal valeur = montant.Value;
                // A null divisor compares false, so amounts are divided only by a divisor of 2 or
                // more. Example: 12345 with a divisor of 100 shows "123,45 €". Null and 0 show
                // nothing.
                if (m_valeur_diviser_montant > 1)
                {
                    valeur = valeur / m_valeur_diviser_montant.Value;
                }
                // C2 with fr-FR rounds to two decimals and places a space group separator, a comma
                // decimal mark and a trailing euro sign; for example, 1234.567 shows "1 234,57 €",
                // and negative amounts keep their minus sign.
                builder.AddContent(0, valeur.ToString("C2", new CultureInfo("fr-FR")));
            }
        }
        // FIN => Grille des écritures importées
    }
}
