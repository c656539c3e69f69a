/*
 * Produces the whole HTML page the server sends for each request: a head with stylesheets, a fixed
 * background override and a HeadOutlet, then a body with the Routes component and the script tags.
 * The render mode for HeadOutlet and Routes is chosen per request from the URL path. Pages under
 * /Account render as static server output, and every other page gets an interactive server
 * circuit. RenderModeForPage reads the request's HttpContext, so this component must itself render
 * on the server inside an HTTP request.
 */
#pragma warning disable 1591

using System.Net.Http;
using Blazored.LocalStorage;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;

namespace BraleZo.Siteweb.Components
{
    public class App : ComponentBase
    {
        /// <summary>
        /// The framework supplies this only while a component renders statically on the server
        /// during a request. RenderModeForPage dereferences it without a null check, so it must be
        /// set whenever BuildRenderTree runs.
        /// </summary>
        [CascadingParameter]
        private HttpContext HttpContext { get; set; }

        /// <summary>
        /// StartsWithSegments compares whole segments and ignores case. For example, /Account and
        /// /account/login give null, so no interactive mode is applied and no circuit starts, while
        /// /Accounts or /dashboard give interactive server mode. The false argument turns
        /// prerendering off, so those pages send no content in the first response and appear only
        /// once the circuit connects. Each read creates a new mode object.
        /// </summary>
        private IComponentRenderMode RenderModeForPage =>
            HttpContext.Request.Path.StartsWithSegments("/Account")
                ? null
                : new InteractiveServerRenderMode(false);

        /// <summary>
        /// Each injected property is filled from the dependency container when the component is
        /// created; if any of these types is not registered, creating the component fails.
        /// </summary>
        [Inject] private CircuitStateService CircuitStateService { get; set; }
        [Inject] private IUpdateService UpdateService { get; set; }
        [Inject] private IMessageService MessageService { get; set; }
        [Inject] private PDFService PDFService { get; set; }
        [Inject] private ODSService ODSService { get; set; }
        [Inject] private CSVService CSVService { get; set; }
        [Inject] private ExcelService ExcelService { get; set; }
        [Inject] private IEmailService EmailService { get; set; }
        [Inject] private IFileDownloadService FileDownloadService { get; set; }
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; }
        [Inject] private MudBlazor.ISnackbar Snackbar { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
        [Inject] private IDataService DataService { get; set; }
        [Inject] private IThemeService ThemeService { get; set; }
        [Inject] private AuthService AuthService { get; set; }
        [Inject] private UtilisateurService UtilisateurService { get; set; }
        [Inject] private ParametresService ParametresService { get; set; }
        [Inject] private IUtilService UtilService { get; set; }
        [Inject] private MudBlazor.IDialogService DialogService { get; set; }
        [Inject] private ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }

        /// <summary>
        /// Sequence numbers are fixed constants tied to each call position so the diff can match
        /// frames between renders. Opens and closes must nest: head closes before body opens, and
        /// html closes last.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
            builder.OpenElement(1, "html");
            builder.AddAttribute(2, "lang", "en");
            builder.OpenElement(3, "head");
            // Static markup is emitted verbatim and never diffed. The base element sets the root
            // that relative links resolve against, such as the account/login redirect in Routes.
            builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\r\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\r\n    <base href=\"/\">\r\n\r\n    \r\n    <link rel=\"stylesheet\" href=\"bootstrap/bootstrap.min.css\">\r\n    <link href=\"https://fonts.googleapis.com/css?family=Roboto:300,400,500,700&display=swap\" rel=\"stylesheet\">\r\n    <link href=\"https://fonts.googleapis.com/css2?family=Material+Symbols+Outlined\" rel=\"stylesheet\">\r\n    <link href=\"_content/MudBlazor/MudBlazor.min.css\" rel=\"stylesheet\">\r\n    <link rel=\"icon\" type=\"image/png\" href=\"favicon.png\">\r\n\r\n    \r\n    <link rel=\"stylesheet\" href=\"https://cdn.syncfusion.com/blazor/26.2.10/styles/bootstrap5.css\" asp-fallback-href=\"_content/Syncfusion.Blazor.Themes/bootstrap5.css\" asp-fallback-test-class=\"e-control\" asp-fallback-test-property=\"font-size\" asp-fallback-test-value=\"12px\">\r\n\r\n    \r\n    <link rel=\"stylesheet\" href=\"app.css\">\r\n\r\n    \r\n    ");
            // This style comes after the linked stylesheets and is marked important, so the grey
            // background overrides any non-important background rule in those sheets.
            builder.AddMarkupContent(5, "<style>\r\n        html, body {\r\n            background-color: #D0D0D0 !important;\r\n        }\r\n    </style>\r\n\r\n    ");
            // HeadOutlet gets the same mode as Routes, so head content set by interactive pages,
            // such as page titles, can still update the head.
            builder.OpenComponent<HeadOutlet>(6);
            // This call must come between OpenComponent and CloseComponent of the same component;
            // a null mode leaves the component static.
            builder.AddComponentRenderMode(RenderModeForPage);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n");
            builder.OpenElement(8, "body");
            // Everything routed renders beneath this component, so with interactive mode the
            // router and every page run in the circuit, and otherwise they render once per
            // request.
            builder.OpenComponent<Routes>(9);
            builder.AddComponentRenderMode(RenderModeForPage);
            builder.CloseComponent();
            // Scripts run in document order, so the Blazor loader and the library scripts are
            // present before the page scripts listed at the end. The CDN library tag sits just
            // before the inline check that tests whether it loaded.
            builder.AddMarkupContent(10, "\r\n    <div id=\"reconnect-modal\" style=\"display: none;\"></div>\r\n\r\n    \r\n    <script src=\"https://ajax.googleapis.com/ajax/libs/jquery/2.1.1/jquery.min.js\"></script>\r\n    <script src=\"https://cdn.jsdelivr.net/npm/bootstrap@5.3.3/dist/js/bootstrap.bundle.min.js\" integrity=\"sha384-YvpcrYf0tY3lHB60NNkmXc5s9fDVZLESaAA55NDzOxhy9GkcIdslK1eN7N6jIeHz\" crossorigin=\"anonymous\"></script>\r\n\r\n    \r\n    <script src=\"_framework/blazor.web.js\"></script>\r\n\r\n    \r\n    <script src=\"https://cdn.syncfusion.com/blazor/26.2.10/syncfusion-blazor.min.js\" type=\"text/javascript\"></script>\r\n    ");
            // If the CDN copy of the Syncfusion script failed to define window.sfBlazor, the
            // packaged copy is appended instead. The storage listener fires only in other tabs of
            // the same origin, so a theme change made in one tab is relayed to .NET through the
            // OnColorChanged method of the ThemeService that this tab's circuit registered.
            builder.AddMarkupContent(11, "<script>\r\n        if (!window.sfBlazor) {\r\n            var fallbackScript = document.createElement(\"script\");\r\n            fallbackScript.setAttribute(\"src\", \"_content/Syncfusion.Blazor.Core/scripts/syncfusion-blazor.min.js\");\r\n            document.body.appendChild(fallbackScript);\r\n        }\r\n\r\n        // Gestion du thème utilisateur\r\n        window.enregistrerThemeService = function (reference) { window.themeService = reference; };\r\n        window.addEventListener('storage', function (event) {\r\n            if (event.key === 'themeCouleur' && window.themeService) {\r\n                window.themeService.invokeMethodAsync('OnColorChanged', event.newValue);\r\n            }\r\n        });\r\n    </script>\r\n\r\n    \r\n    <script src=\"_content/MudBlazor/MudBlazor.min.js\"></script>\r\n\r\n    \r\n    <script src=\"js/Logout.js\"></script>\r\n    <script src=\"js/SessionHelper.js\"></script>\r\n    <script src=\"js/FileManager.js\"></script>\r\n    <script src=\"js/DialogKeyboardEvents.js\"></script>\r\n    <script src=\"js/Utils.js\"></script>\r\n    <script src=\"js/SelectContent.js\"></script>\r\n    <script src=\"js/PageEvents.js\"></script>\r\n    <script src=\"js/CustomContextMenu.js\"></script>");
            // Closes body, then the html element opened first.
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
