#pragma warning disable 1591
namespace BraleZo.Siteweb.Components.Pages.Divers
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Authorization;
    using global::Microsoft.AspNetCore.Components;
    using System.Net.Http;
    using System.Net.Http.Json;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using static Microsoft.AspNetCore.Components.Web.RenderMode;
    using Microsoft.AspNetCore.Components.Web.Virtualization;
    using Microsoft.JSInterop;
    using BraleZo.Siteweb;
    using BraleZo.Siteweb.Components;
    using MudBlazor;
    using MudBlazor.Charts;
    using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
    using Microsoft.AspNetCore.Http;
    using BraleZo.Siteweb.Providers;
    using BraleZo.Siteweb.Classe.Divers;
    using BraleZo.Siteweb.Services;
    using Blazored.LocalStorage;
    using Syncfusion.Blazor.Gantt;
    using Syncfusion.Blazor.Spreadsheet;
    using Syncfusion.Blazor.Documents;
    using Syncfusion.Blazor.PdfViewer;
    using Syncfusion.Blazor.Charts;
    using Syncfusion.Blazor.Buttons;
    using Syncfusion.Blazor.Calendars;
    using Syncfusion.Blazor.DropDowns;
    using Syncfusion.Blazor.Grids;
    using Syncfusion.Blazor.Inputs;
    using Syncfusion.Blazor.Lists;
    using Syncfusion.Blazor.Navigations;
    using Syncfusion.Blazor.Notifications;
    using Syncfusion.Blazor.Popups;
    using Syncfusion.Blazor.Layouts;
    using Syncfusion.Blazor.SplitButtons;
    using Syncfusion.Blazor.Diagram;
    using Syncfusion.Blazor.Schedule;
    using Syncfusion.Blazor.Data;

    public partial class PageRequetes : global::Microsoft.AspNetCore.Components.ComponentBase, global::System.IDisposable
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, "Requetes SQL");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\r\n\r\n");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(4);
            __builder.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder2) => {
                __builder2.OpenElement(6, "div");
                __builder2.AddAttribute(7, "class", 
      Constantes.m_padding_normal
                );
                __builder2.OpenElement(8, "div");
                __builder2.AddAttribute(9, "id", "rowElement");
                __builder2.OpenElement(10, "div");
                __builder2.AddAttribute(11, "class", "container-bralezo p-2");
                __builder2.AddAttribute(12, "style", "font-size:" + 
                                                          Constantes.m_font_size_normal
                + ";");
                __builder2.AddMarkupContent(13, "<h3 class=\"my-2\">Page de requêtes SQL</h3>\r\n\r\n                ");
                __builder2.OpenElement(14, "div");
                __builder2.AddAttribute(15, "style", "display: flex; gap: 10px; align-items: center;");
                __builder2.AddMarkupContent(16, "<label for=\"sqlQuery\">Entrez votre requête SQL :</label>\r\n                    ");
                __builder2.OpenElement(17, "label");
                __builder2.AddAttribute(18, "style", "color: green;");
                __builder2.AddAttribute(19, "hidden", 
                                           string.IsNullOrEmpty(m_info_result_requete)
                );
                __builder2.AddContent(20, 
                                                                                         m_info_result_requete
                );
                __builder2.CloseElement();
                __builder2.AddMarkupContent(21, "\r\n                    ");
                __builder2.OpenElement(22, "label");
                __builder2.AddAttribute(23, "style", "color: red;");
                __builder2.AddAttribute(24, "hidden", 
                                         string.IsNullOrEmpty(m_ereurMessage)
                );
                __builder2.AddContent(25, 
                                                                                 m_ereurMessage
                );
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(26, "\r\n\r\n                ");
                __builder2.OpenElement(27, "div");
                __builder2.AddAttribute(28, "style", "display: flex; align-items: center; margin-top: 10px;");
                __builder2.OpenComponent<Syncfusion.Blazor.Inputs.SfTextBox>(29);
                __builder2.AddComponentParameter(30, "Multiline", 
                                  true
                );
                __builder2.AddComponentParameter(31, "CssClass", 
                                    "custom-textbox"
                );
                __builder2.AddComponentParameter(32, "Value", 
                            m_requeteSQL
                );
                __builder2.AddComponentParameter(33, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => m_requeteSQL = __value, 
                                                                                        m_requeteSQL
                )));
                __builder2.AddComponentParameter(34, "ValueExpression", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.String>>>(() => 
                                                                                                                                 m_requeteSQL
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(35, "\r\n                    ");
                __builder2.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(36);
                __builder2.AddComponentParameter(37, "Disabled", 
                          m_requete_en_cours
                );
                __builder2.AddComponentParameter(38, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(
                                                                     ExecuteQuery
                )));
                __builder2.AddComponentParameter(39, "class", "btn-theme");
                __builder2.AddComponentParameter(40, "style", "margin-left: 10px;");
                __builder2.AddAttribute(41, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(42, "Exécuter");
                }
                ));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
             if (m_gridData != null)
            {
                __builder2.OpenElement(43, "div");
                __builder2.AddAttribute(44, "id", "gridContainer");
                __builder2.AddAttribute(45, "style", "display: flex; flex-direction: column;");
                __Blazor.BraleZo.Siteweb.Components.Pages.Divers.PageRequetes.TypeInference.CreateSfGrid_0(__builder2, 46, 47, 
                               m_gridData
                , 48, "100%", 49, "100%", 50, 
                                                                                              Constantes.m_hauteur_ligne_grid_sf
                , 51, true, 52, true, 53, true, 54, false, 55, 
                global::Syncfusion.Blazor.Grids.GridLine.Default
                , 56, true, 57, (__builder3) => {
                    __builder3.OpenComponent<Syncfusion.Blazor.Grids.GridFilterSettings>(58);
                    __builder3.AddComponentParameter(59, "Type", 
                                 Syncfusion.Blazor.Grids.FilterType.Excel
                    );
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(60, "\r\n                    ");
                    __builder3.OpenComponent<Syncfusion.Blazor.Grids.GridSelectionSettings>(61);
                    __builder3.AddComponentParameter(62, "Mode", 
                                  Syncfusion.Blazor.Grids.SelectionMode.Row
                    );
                    __builder3.AddComponentParameter(63, "Type", 
                                                                                                       Syncfusion.Blazor.Grids.SelectionType.Multiple
                    );
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(64, "\r\n                    ");
                    __builder3.OpenComponent<Syncfusion.Blazor.Grids.GridInfiniteScrollSettings>(65);
                    __builder3.AddComponentParameter(66, "EnableCache", 
                                            true
                    );
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(67, "\r\n                    ");
                    __builder3.OpenComponent<Syncfusion.Blazor.Grids.GridColumns>(68);
                    __builder3.AddAttribute(69, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                         foreach (DataColumn column in m_dataTable.Columns)
                        {
                        __builder4.OpenComponent<Syncfusion.Blazor.Grids.GridColumn>(70);
                        __builder4.AddComponentParameter(71, "Field", 
                                                column.ColumnName
                        );
                        __builder4.AddComponentParameter(72, "HeaderText", 
                                                                          column.ColumnName
                        );
                        __builder4.AddComponentParameter(73, "Width", "150");
                        __builder4.CloseComponent();
                        }
                    }
                    ));
                    __builder3.CloseComponent();
                }
                , 74, 
                                                                                                                                                                                                        (__value) => m_grid = __value
                );
                __builder2.CloseElement();
            }
             if (m_isLoading)
            {
                __builder2.OpenElement(75, "div");
                __builder2.AddAttribute(76, "style", "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;");
                __builder2.OpenComponent<MudBlazor.MudProgressCircular>(77);
                __builder2.AddComponentParameter(78, "Color", 
                                     MudBlazor.Color.Secondary
                );
                __builder2.AddComponentParameter(79, "Indeterminate", 
                                                                             true
                );
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(80, "\r\n\r\n\r\n\r\n");
            __builder.AddMarkupContent(81, "<style>\r\n    .custom-textbox {\r\n        width: 80% !important;\r\n    }\r\n\r\n    /* On désactive le resize possible de la textBox (boite de texte où on renseigne la requete SQL) */\r\n    textarea.e-input,\r\n    .e-float-input textarea,\r\n    .e-float-input.e-control-wrapper textarea,\r\n    .e-input-group textarea,\r\n    .e-input-group.e-control-wrapper textarea {\r\n        resize: none;\r\n    }\r\n</style>");
        }
        #pragma warning restore 1998
      
    private string m_requeteSQL = string.Empty;
    private string m_info_result_requete = "";
    }
}
namespace __Blazor.BraleZo.Siteweb.Components.Pages.Divers.PageRequetes
{
    internal static class TypeInference
    {
        public static void CreateSfGrid_0<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TValue> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.Double __arg3, int __seq4, global::System.Boolean __arg4, int __seq5, global::System.Boolean __arg5, int __seq6, global::System.Boolean __arg6, int __seq7, global::System.Boolean __arg7, int __seq8, global::Syncfusion.Blazor.Grids.GridLine __arg8, int __seq9, global::System.Boolean __arg9, int __seq10, global::Microsoft.AspNetCore.Components.RenderFragment __arg10, int __seq11, global::System.Action<global::Syncfusion.Blazor.Grids.SfGrid<TValue>> __arg11)
        {
        __builder.OpenComponent<global::Syncfusion.Blazor.Grids.SfGrid<TValue>>(seq);
        __builder.AddAttribute(__seq0, "DataSource", __arg0);
        __builder.AddAttribute(__seq1, "Width", __arg1);
        __builder.AddAttribute(__seq2, "Height", __arg2);
        __builder.AddAttribute(__seq3, "RowHeight", __arg3);
        __builder.AddAttribute(__seq4, "AllowFiltering", __arg4);
        __builder.AddAttribute(__seq5, "AllowGrouping", __arg5);
        __builder.AddAttribute(__seq6, "AllowPaging", __arg6);
        __builder.AddAttribute(__seq7, "AllowSorting", __arg7);
        __builder.AddAttribute(__seq8, "GridLines", __arg8);
        __builder.AddAttribute(__seq9, "AllowResizing", __arg9);
        __builder.AddAttribute(__seq10, "ChildContent", __arg10);
        __builder.AddComponentReferenceCapture(__seq11, (__value) => { __arg11((global::Syncfusion.Blazor.Grids.SfGrid<TValue>)__value); });
        __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
