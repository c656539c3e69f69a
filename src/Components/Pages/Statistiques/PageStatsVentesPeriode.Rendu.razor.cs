/*
 * Builds the statistics page's markup by hand through a RenderTreeBuilder, as the render half of a
 * partial component whose other half holds the state and handlers. From top to bottom it emits two
 * hover menus (exports and the detail toggle), a centered title, the period pickers with an OK
 * button, a line of formatted totals, and a family grid whose expandable rows each hold an article
 * sub-grid. It reads shared fields such as m_titre, m_Debut, m_Fin, the totals and the two stats
 * lists. Reference captures hand the pickers and the grid back to the handlers. A loading overlay
 * and the page stylesheet come last.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Classe.Statistiques;
using GridSelectionMode = Syncfusion.Blazor.Grids.SelectionMode;
using GridSelectionType = Syncfusion.Blazor.Grids.SelectionType;
using GridTextAlign = Syncfusion.Blazor.Grids.TextAlign;
using GridFilterType = Syncfusion.Blazor.Grids.FilterType;
using GridColumnType = Syncfusion.Blazor.Grids.ColumnType;
using GridLineType = Syncfusion.Blazor.Grids.GridLine;
using CalendarFocusEventArgs = Syncfusion.Blazor.Calendars.FocusEventArgs;

namespace BraleZo.Siteweb.Components.Pages.Statistiques
{
    public partial class PageStatsVentesPeriode
    {
        /// <summary>
        /// SVG inner markup in the same string form MudBlazor uses for its own icon constants. It
        /// is passed unchanged to the Icon parameter of the editions chip; the next two constants
        /// go to the detail chip and to the OK button icon.
        /// </summary>
        private const string m_icone_editions = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
        private const string m_icone_detail = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M12,3L2,21h20L12,3z M13,8.92L18.6,19H13V8.92z M11,8.92V19H5.4L11,8.92z\"/>";
        private const string m_icone_ok = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"/>";

        /// <summary>
        /// Inline style for the busy overlay: a fixed layer over the whole viewport with a
        /// half-transparent black background. Its flex settings center the spinner, and z-index
        /// 1000 keeps it above the grid and menus, so clicks land on the overlay while a load runs.
        /// </summary>
        private const string m_style_chargement = "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;";

        /// <summary>
        /// Stylesheet emitted as raw markup at the end of each render. Besides spacing tweaks for
        /// MudGrid, it defines row and cell colour classes and a right-align class that switches to
        /// left alignment on screens 600px wide or narrower.
        /// </summary>
        private const string m_style_page = @"<style>

    .mud-grid-custom-spacing {
        margin-top: 0px !important;
        margin-left: -4px !important;
        padding-left: 4px !important;
        padding-top: 0px !important;
    }

        .mud-grid-custom-spacing > .mud-grid-item {
            padding-left: 4px !important;
            padding-top: 0px !important;
        }

    h1 {
        color: black;
        text-align: center;
        /* font-family: Monaco; */
    }

    .pointé {
        background-color: #ffff33 !important;
        color: black !important;
    }

    .pointe_apres {
        background-color: #871ee5 !important;
        color: black !important;
    }

    .text-right {
        text-align: right;
    }

    @media (max-width: 600px) {
        .text-right {
            text-align: left !important;
        }
    }

    .MaMudDatePicker {
        min-width: 135px;
    }

    .coul_bloq {
        background-color: slategray !important;
    }

    .coul_ref {
        background-color: lightcoral !important;
    }

</style>";

        /// <summary>
        /// Replaces the Razor-generated render method. Each frame carries a fixed literal sequence
        /// number so the diffing algorithm can match frames between renders, and these numbers
        /// should stay constant for a given call site. Every OpenElement or OpenComponent must be
        /// closed in reverse order of opening, or the tree nesting comes out wrong.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The French culture drives the totals below: "C2" gives a euro amount with a comma
            // decimal separator and two decimals, so 1234.5 shows roughly as 1 234,50 €, and "N2"
            // turns 25 into 25,00.
            CultureInfo culture = new CultureInfo("fr-FR");

            // Sets the browser tab title through the PageTitle component; the visible heading is
            // the m_titre paragraph further down.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titre => titre.AddContent(2, "Statistiques")));
            builder.CloseComponent();

            // Outer wrapper using the shared padding class. It closes only at the very end, so it
            // contains both the header block and the grid container.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", Constantes.m_padding_normal);

            // Groups the menus, title, period and totals. It closes right after the totals, and
            // the grid container then opens as its sibling.
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "id", "rowElement");

            // Menu des éditions
            builder.OpenComponent<MudMenu>(7);
            // Hovering the chip opens the menu, which drops below the chip and is centered on it;
            // Dense tightens the item spacing.
            builder.AddAttribute(8, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddAttribute(9, "AnchorOrigin", Origin.BottomCenter);
            builder.AddAttribute(10, "TransformOrigin", Origin.TopCenter);
            builder.AddAttribute(11, "Dense", true);
            // Here the chip is only the hover target and has no click handler, unlike the detail
            // chip below.
            builder.AddAttribute(12, "ActivatorContent", (RenderFragment)(activateur =>
            {
                activateur.OpenComponent<MudChip<string>>(13);
                activateur.AddAttribute(14, "Icon", m_icone_editions);
                activateur.AddAttribute(15, "Color", Color.Primary);
                activateur.AddAttribute(16, "Class", "background-theme texte-color-theme");
                activateur.AddAttribute(17, "ChildContent", (RenderFragment)(texte => texte.AddContent(18, "Editions")));
                activateur.CloseComponent();
            }));
            // Each item wires a parameterless handler through EventCallback.Factory with this as
            // receiver, so the component re-renders once the export task completes. Both handlers
            // hand the work to the grid's own export methods.
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudMenuItem>(20);
                menu.AddAttribute(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportVersExcel));
                menu.AddAttribute(22, "ChildContent", (RenderFragment)(texte => texte.AddContent(23, "Exporter vers Excel")));
                menu.CloseComponent();
                // Whitespace text between the two items, the same line break a .razor file would
                // produce.
                menu.AddMarkupContent(24, "\n");
                menu.OpenComponent<MudMenuItem>(25);
                menu.AddAttribute(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportVersPDF));
                menu.AddAttribute(27, "ChildContent", (RenderFragment)(texte => texte.AddContent(28, "Exporter vers Pdf")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(29, "\n");

            // Menu du détail
            builder.OpenComponent<MudMenu>(30);
            // This menu is given no items; its action lives on the chip's OnClick below.
            builder.AddAttribute(31, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddAttribute(32, "AnchorOrigin", Origin.BottomCenter);
            builder.AddAttribute(33, "TransformOrigin", Origin.TopCenter);
            builder.AddAttribute(34, "Dense", true);
            builder.AddAttribute(35, "ActivatorContent", (RenderFragment)(activateur =>
            {
                activateur.OpenComponent<MudChip<string>>(36);
                activateur.AddAttribute(37, "Variant", Variant.Filled);
                activateur.AddAttribute(38, "Icon", m_icone_detail);
                activateur.AddAttribute(39, "Color", Color.Primary);
                activateur.AddAttribute(40, "Class", "background-theme texte-color-theme");
                // Clicking calls Detail, which alternates between expanding and collapsing every
                // family's article sub-grid and tracks the state in the m_detail flag.
                activateur.AddAttribute(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Detail));
                activateur.AddAttribute(42, "ChildContent", (RenderFragment)(texte => texte.AddMarkupContent(43, "Détail")));
                activateur.CloseComponent();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(44, "\n<div class=\"separator\"></div>\n");

            // Titre
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "container-bralezo");
            // Three equal sm=4 cells. The outer two hold empty bold paragraphs, so the title stays
            // in the middle third from small screens upward.
            builder.OpenComponent<MudGrid>(47);
            builder.AddAttribute(48, "Spacing", 0);
            builder.AddAttribute(49, "Class", "align-content-center");
            builder.AddAttribute(50, "ChildContent", (RenderFragment)(grille =>
            {
                grille.OpenComponent<MudItem>(51);
                grille.AddAttribute(52, "sm", 4);
                grille.AddAttribute(53, "ChildContent", (RenderFragment)(item => item.AddMarkupContent(54, "<p class=\"fw-bold\"></p>")));
                grille.CloseComponent();

                grille.OpenComponent<MudItem>(55);
                grille.AddAttribute(56, "sm", 4);
                grille.AddAttribute(57, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenElement(58, "p");
                    item.AddAttribute(59, "class", "fw-bold");
                    // m_titre starts as a fixed caption. RecupererStatsFamilles rewrites it to
                    // include the chosen dates, and the same string names the exported files.
                    item.AddContent(60, m_titre);
                    item.CloseElement();
                }));
                grille.CloseComponent();

                grille.OpenComponent<MudItem>(61);
                grille.AddAttribute(62, "sm", 4);
                grille.AddAttribute(63, "ChildContent", (RenderFragment)(item => item.AddMarkupContent(64, "<p class=\"fw-bold\"></p>")));
                grille.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(65, "\n<div class=\"separator\"></div>\n");

            // Période et totaux
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "container-bralezo");

            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "row");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "col text-left");
            builder.AddMarkupContent(72, "<label>Période du</label>\n");

            // Start-of-period picker. Value, ValueChanged and ValueExpression together are the
            // manual form of @bind-Value: the current m_Debut is pushed in, and each change writes
            // back to m_Debut. EnableMask with the dd/MM/yyyy format lets the date be typed
            // segment by segment.
            builder.OpenComponent<SfDatePicker<DateTime>>(73);
            builder.AddAttribute(74, "ID", "date_deb");
            builder.AddAttribute(75, "Placeholder", "Date de début");
            builder.AddAttribute(76, "Width", "160px");
            builder.AddAttribute(77, "Format", "dd/MM/yyyy");
            builder.AddAttribute(78, "EnableMask", true);
            // Enter in this picker moves focus to the end-date picker through DateDebutKeyPressed.
            builder.AddAttribute(79, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => DateDebutKeyPressed(e)));
            builder.AddAttribute(80, "Value", m_Debut);
            builder.AddAttribute(81, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, valeur => m_Debut = valeur));
            builder.AddAttribute(82, "ValueExpression", (Expression<Func<DateTime>>)(() => m_Debut));
            builder.AddAttribute(83, "ChildContent", (RenderFragment)(date =>
            {
                // Placeholder texts shown in each empty mask segment; the end picker below uses
                // its own set of labels.
                date.OpenComponent<DatePickerMaskPlaceholder>(84);
                date.AddAttribute(85, "Day", "day");
                date.AddAttribute(86, "Month", "month");
                date.AddAttribute(87, "Year", "year");
                date.CloseComponent();
                date.OpenComponent<DatePickerEvents<DateTime>>(88);
                // The "date_deb" string must equal the ID given above, because
                // DateTimeFocusHandler passes it on to the selectElement script function.
                date.AddAttribute(89, "Focus", EventCallback.Factory.Create<CalendarFocusEventArgs>(this, args => DateTimeFocusHandler(args, "date_deb")));
                date.CloseComponent();
            }));
            // Stores the picker instance in dt_debut once it is built. It is null until the first
            // render completes, so OnAfterRenderAsync focuses it only after that render.
            builder.AddComponentReferenceCapture(90, reference => dt_debut = (SfDatePicker<DateTime>)reference);
            builder.CloseComponent();

            builder.AddMarkupContent(91, "\n<label>au</label>\n");

            // End-of-period picker, bound the same way to m_Fin. Unlike the start picker, Enter
            // here blurs it and launches the query.
            builder.OpenComponent<SfDatePicker<DateTime>>(92);
            builder.AddAttribute(93, "ID", "date_fin");
            builder.AddAttribute(94, "Placeholder", "Date de fin");
            builder.AddAttribute(95, "Width", "160px");
            builder.AddAttribute(96, "Format", "dd/MM/yyyy");
            builder.AddAttribute(97, "EnableMask", true);
            builder.AddAttribute(98, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => DateFinKeyPressed(e)));
            builder.AddAttribute(99, "Value", m_Fin);
            builder.AddAttribute(100, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, valeur => m_Fin = valeur));
            builder.AddAttribute(101, "ValueExpression", (Expression<Func<DateTime>>)(() => m_Fin));
            builder.AddAttribute(102, "ChildContent", (RenderFragment)(date =>
            {
                date.OpenComponent<DatePickerMaskPlaceholder>(103);
                date.AddAttribute(104, "Day", "jour");
                date.AddAttribute(105, "Month", "mois");
                date.AddAttribute(106, "Year", "année");
                date.CloseComponent();
                date.OpenComponent<DatePickerEvents<DateTime>>(107);
                // "date_fin" must match the ID above, for the same reason as with the start
                // picker.
                date.AddAttribute(108, "Focus", EventCallback.Factory.Create<CalendarFocusEventArgs>(this, args => DateTimeFocusHandler(args, "date_fin")));
                date.CloseComponent();
            }));
            // dt_fin is the picker that DateDebutKeyPressed focuses and DateFinKeyPressed blurs.
            builder.AddComponentReferenceCapture(109, reference => dt_fin = (SfDatePicker<DateTime>)reference);
            builder.CloseComponent();

            builder.AddMarkupContent(110, "\n");

            // OK runs RecupererStatsFamilles with the current m_Debut and m_Fin. The lambda drops
            // the mouse arguments and returns the task, so the callback awaits the whole load.
            builder.OpenComponent<MudButton>(111);
            builder.AddAttribute(112, "Class", "btn-theme");
            builder.AddAttribute(113, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RecupererStatsFamilles()));
            builder.AddAttribute(114, "ChildContent", (RenderFragment)(bouton =>
            {
                bouton.OpenComponent<MudIcon>(115);
                bouton.AddAttribute(116, "Icon", m_icone_ok);
                bouton.CloseComponent();
                bouton.AddMarkupContent(117, "OK\n");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(118, "\n");

            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "row");
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "col text-left");
            // Each total is a label holding a caption and a formatted value. The first has no
            // extra class; the others get ml-5 for left spacing. The values come from
            // CalculerSoldes and stay zero until a query has run.
            AjouterTotal(builder, null, "Total revient HT : ", m_tot_revient.ToString("C2", culture));
            builder.AddMarkupContent(123, "\n");
            AjouterTotal(builder, "ml-5", "CA HT : ", m_tot_ht.ToString("C2", culture));
            builder.AddMarkupContent(124, "\n");
            AjouterTotal(builder, "ml-5", "TTC : ", m_tot_ttc.ToString("C2", culture));
            builder.AddMarkupContent(125, "\n");
            AjouterTotal(builder, "ml-5", "TVA : ", m_tot_tva.ToString("C2", culture));
            builder.AddMarkupContent(126, "\n");
            AjouterTotal(builder, "ml-5", "Marge : ", m_tot_marge.ToString("C2", culture));
            builder.AddMarkupContent(127, "\n");
            // The markup ratio is already a percentage, multiplied by 100 and rounded to two
            // places, so it uses "N2" without a currency symbol: a margin of 250 on 1000 HT shows
            // as 25,00.
            AjouterTotal(builder, "ml-5", "% Marque (Marge/CA HT) : ", m_to_marque.ToString("N2", culture));
            builder.CloseElement();
            builder.CloseElement();

            // Closes the period container and then the rowElement div opened near the top; the
            // grid container that follows stays inside the outer padding div.
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(128, "\n");

            // Grille des familles
            builder.OpenElement(129, "div");
            // Flex-column wrapper; the grid inside takes 100% of its height and width.
            builder.AddAttribute(130, "id", "gridContainer");
            builder.AddAttribute(131, "style", "display: flex; flex-direction: column;");

            // Family grid bound to m_stats_familles. A load assigns a new list, which the next
            // render passes in. CalculerSoldes writes Pourc_ca into the existing items, after
            // which the handlers call Refresh so the grid redraws.
            builder.OpenComponent<SfGrid<StatsVentesPeriodeFamille>>(132);
            builder.AddAttribute(133, "ID", "grid");
            builder.AddAttribute(134, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyDown));
            builder.AddAttribute(135, "OnKeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyup));
            builder.AddAttribute(136, "OnKeyPress", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyPress));
            builder.AddAttribute(137, "DataSource", m_stats_familles);
            builder.AddAttribute(138, "AllowSelection", true);
            builder.AddAttribute(139, "RowHeight", Constantes.m_hauteur_ligne_grid_sf);
            builder.AddAttribute(140, "Height", "100%");
            builder.AddAttribute(141, "Width", "100%");
            builder.AddAttribute(142, "EnableStickyHeader", true);
            builder.AddAttribute(143, "EnableAltRow", true);
            // Sorting works on one column at a time, columns can be resized, and filtering uses
            // the Excel-like menus set below. The header stays visible while scrolling, rows
            // alternate shading, and text wraps inside cells.
            builder.AddAttribute(144, "AllowSorting", true);
            builder.AddAttribute(145, "AllowMultiSorting", false);
            builder.AddAttribute(146, "AllowResizing", true);
            builder.AddAttribute(147, "AllowFiltering", true);
            builder.AddAttribute(148, "EnableAdaptiveUI", true);
            builder.AddAttribute(149, "AllowTextWrap", true);
            builder.AddAttribute(150, "GridLines", GridLineType.Both);
            builder.AddAttribute(151, "ChildContent", (RenderFragment)(grille =>
            {
                // Maps ArrowDown to the move-down-cell action used in cell selection mode.
                grille.OpenComponent<GridKeySettings>(152);
                grille.AddAttribute(153, "MoveDownCell", "ArrowDown");
                grille.CloseComponent();

                grille.OpenComponent<GridFilterSettings>(154);
                grille.AddAttribute(155, "Type", GridFilterType.Excel);
                grille.CloseComponent();

                // These settings turn editing and deleting off and skip the confirm dialog.
                grille.OpenComponent<GridEditSettings>(156);
                grille.AddAttribute(157, "ShowConfirmDialog", false);
                grille.AddAttribute(158, "AllowEditing", false);
                grille.AddAttribute(159, "AllowDeleting", false);
                grille.CloseComponent();

                // The handlers for these events live in the other half.
                // ExcelDetailTemplateExporting is given as a plain Action rather than an
                // EventCallback; during Excel export it fills in the article rows under each
                // family.
                grille.OpenComponent<GridEvents<StatsVentesPeriodeFamille>>(160);
                grille.AddAttribute(161, "RowDataBound", EventCallback.Factory.Create<RowDataBoundEventArgs<StatsVentesPeriodeFamille>>(this, RowBound));
                grille.AddAttribute(162, "QueryCellInfo", EventCallback.Factory.Create<QueryCellInfoEventArgs<StatsVentesPeriodeFamille>>(this, CustomizeCell));
                grille.AddAttribute(163, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<StatsVentesPeriodeFamille>>(this, CellSelectHandler));
                grille.AddAttribute(164, "ExcelDetailTemplateExporting", (Action<ExcelDetailTemplateEventArgs<StatsVentesPeriodeFamille>>)ExcelDetailTemplateHandler);
                grille.CloseComponent();

                grille.OpenComponent<GridSelectionSettings>(165);
                // Selection works per cell and allows several cells at once. CellSelected runs
                // CellSelectHandler, which reads the first selected cell.
                grille.AddAttribute(166, "Mode", GridSelectionMode.Cell);
                grille.AddAttribute(167, "Type", GridSelectionType.Multiple);
                grille.CloseComponent();

                grille.OpenComponent<GridTemplates>(168);
                // Detail row content for each family. The context object is cast to the family
                // type, and a child grid is built over the whole m_stats_articles list, narrowed
                // by a Query to that family's articles. For example, a family with Id_fam 12 shows
                // only the articles whose Id_fam equals 12.
                grille.AddAttribute(169, "DetailTemplate", (RenderFragment<object>)(context => detail =>
                {
                    var row = context as StatsVentesPeriodeFamille;
                    detail.OpenComponent<SfGrid<StatsVentesPeriodeArticle>>(170);
                    detail.AddAttribute(171, "ShowColumnMenu", true);
                    // Every sub-grid shares the same article list, so replacing m_stats_articles
                    // after a load changes all of them on their next render.
                    detail.AddAttribute(172, "DataSource", m_stats_articles);
                    detail.AddAttribute(173, "Query", new Query().Where("Id_fam", "equal", row.Id_fam));
                    detail.AddAttribute(174, "ChildContent", (RenderFragment)(sousGrille =>
                    {
                        sousGrille.OpenComponent<GridColumns>(175);
                        sousGrille.AddAttribute(176, "ChildContent", (RenderFragment)(colonnes =>
                        {
                            colonnes.OpenComponent<GridColumn>(177);
                            // Field names are strings that must match the article type's property
                            // names exactly, including the accented Référence.
                            colonnes.AddAttribute(178, "Field", "Référence");
                            colonnes.AddAttribute(179, "HeaderText", "Référence");
                            colonnes.AddAttribute(180, "TextAlign", GridTextAlign.Left);
                            colonnes.AddAttribute(181, "Width", "8%");
                            colonnes.CloseComponent();

                            colonnes.OpenComponent<GridColumn>(182);
                            colonnes.AddAttribute(183, "Field", "Libelle");
                            colonnes.AddAttribute(184, "HeaderText", "Article");
                            colonnes.AddAttribute(185, "HeaderTextAlign", GridTextAlign.Center);
                            colonnes.AddAttribute(186, "TextAlign", GridTextAlign.Left);
                            colonnes.AddAttribute(187, "Width", "20%");
                            colonnes.CloseComponent();

                            // The numeric sub-grid columns come from the shared helper; with the
                            // two text columns, the widths add up to 83% of the sub-grid.
                            AjouterColonneNumerique(colonnes, "Qte", "Qté", "8%");
                            AjouterColonneNumerique(colonnes, "RevientHt", "Revient HT", "8%");
                            AjouterColonneNumerique(colonnes, "VentesHT", "Ventes HT", "8%");
                            AjouterColonneNumerique(colonnes, "VentesTTC", "Ventes TTC", "8%");
                            AjouterColonneNumerique(colonnes, "Marge", "Marge", "7%");
                            AjouterColonneNumerique(colonnes, "To_marge", "% Marge", "4%");
                            AjouterColonneNumerique(colonnes, "To_marque", "% Marque", "4%");
                            AjouterColonneNumerique(colonnes, "Pourc_ca", "% CA", "4%");
                            AjouterColonneNumerique(colonnes, "Coeff", "Coeff", "4%");
                        }));
                        sousGrille.CloseComponent();
                    }));
                    detail.CloseComponent();
                }));
                grille.CloseComponent();

                grille.OpenComponent<GridColumns>(188);
                grille.AddAttribute(189, "ChildContent", (RenderFragment)(colonnes =>
                {
                    colonnes.OpenComponent<GridColumn>(190);
                    // Family key column. Id_fam is also the value that the detail Query and the
                    // Excel detail handler match articles against.
                    colonnes.AddAttribute(191, "Field", "Id_fam");
                    colonnes.AddAttribute(192, "HeaderText", "Id");
                    colonnes.AddAttribute(193, "HeaderTextAlign", GridTextAlign.Center);
                    colonnes.AddAttribute(194, "TextAlign", GridTextAlign.Center);
                    colonnes.AddAttribute(195, "Width", "5%");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(196);
                    colonnes.AddAttribute(197, "Field", "Libelle");
                    colonnes.AddAttribute(198, "HeaderText", "Famille");
                    colonnes.AddAttribute(199, "HeaderTextAlign", GridTextAlign.Center);
                    colonnes.AddAttribute(200, "TextAlign", GridTextAlign.Left);
                    colonnes.AddAttribute(201, "Width", "15%");
                    colonnes.CloseComponent();

                    // The same nine numeric fields as in the sub-grid, here on the family type;
                    // with Id and Famille, the widths add up to 90%.
                    AjouterColonneNumerique(colonnes, "Qte", "Qté", "10%");
                    AjouterColonneNumerique(colonnes, "RevientHt", "Revient HT", "10%");
                    AjouterColonneNumerique(colonnes, "VentesHT", "Ventes HT", "10%");
                    AjouterColonneNumerique(colonnes, "VentesTTC", "Ventes TTC", "10%");
                    AjouterColonneNumerique(colonnes, "Marge", "Marge", "10%");
                    AjouterColonneNumerique(colonnes, "To_marge", "% Marge", "5%");
                    AjouterColonneNumerique(colonnes, "To_marque", "% Marque", "5%");
                    AjouterColonneNumerique(colonnes, "Pourc_ca", "% CA", "5%");
                    AjouterColonneNumerique(colonnes, "Coeff", "Coeff", "5%");
                }));
                grille.CloseComponent();
            }));
            // Captures the grid in m_grid_ecritures, which the other half uses to refresh, expand
            // or collapse detail rows, export, and read selected cells.
            builder.AddComponentReferenceCapture(202, reference => m_grid_ecritures = (SfGrid<StatsVentesPeriodeFamille>)reference);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            // The overlay exists only while m_isLoading is true. That property's setter calls
            // StateHasChanged, so setting it true before a query and false in its finally block
            // makes the spinner appear and vanish.
            if (m_isLoading)
            {
                builder.OpenElement(203, "div");
                builder.AddAttribute(204, "style", m_style_chargement);
                builder.OpenComponent<MudProgressCircular>(205);
                builder.AddAttribute(206, "Color", Color.Secondary);
                builder.AddAttribute(207, "Indeterminate", true);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // The stylesheet is emitted again as raw markup on every render, after the optional
            // overlay.
            builder.AddMarkupContent(208, m_style_page);
        }

        /// <summary>
        /// Writes one total as a label straight into the caller's builder, not as a child
        /// component, using local sequence numbers 0 to 3. The class attribute is added only when
        /// classe is non-null, so the first total gets none. Caption and value become two
        /// consecutive text nodes, e.g. "CA HT : " followed by the formatted amount.
        /// </summary>
        private static void AjouterTotal(RenderTreeBuilder builder, string classe, string libelle, string valeur)
        {
            builder.OpenElement(0, "label");
            if (classe != null)
            {
                builder.AddAttribute(1, "class", classe);
            }
            builder.AddContent(2, libelle);
            builder.AddContent(3, valeur);
            builder.CloseElement();
        }

        /// <summary>
        /// Adds one numeric grid column: two-decimal "N2" format, Number column type so sorting and
        /// filtering treat values as numbers, a centered header and right-aligned values. champ
        /// must match a property of the row type being shown. The same helper serves both the
        /// family grid and the article sub-grid, with widths given as percentages.
        /// </summary>
        private static void AjouterColonneNumerique(RenderTreeBuilder builder, string champ, string entete, string largeur)
        {
            builder.OpenComponent<GridColumn>(0);
            builder.AddAttribute(1, "Field", champ);
            builder.AddAttribute(2, "Format", "N2");
            builder.AddAttribute(3, "HeaderText", entete);
            builder.AddAttribute(4, "HeaderTextAlign", GridTextAlign.Center);
            builder.AddAttribute(5, "Type", GridColumnType.Number);
            builder.AddAttribute(6, "TextAlign", GridTextAlign.Right);
            builder.AddAttribute(7, "Width", largeur);
            builder.AddAttribute(8, "Visible", true);
            builder.CloseComponent();
        }
    }
}
