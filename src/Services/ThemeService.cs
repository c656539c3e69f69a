/*
 * Keeps the theme background and text colours for one user. It loads them from browser
 * localStorage when the service is built, writes each change back, and raises OnChange so
 * subscribers can re-render. A DotNetObjectReference handed to the page script lets JavaScript
 * push a new colour through OnColorChanged. The background colour also yields a lighter shade for
 * a gradient through GetLighterShade.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using System.Drawing;
using Color = System.Drawing.Color;

namespace BraleZo.Siteweb.Services;

public class ThemeService : IThemeService, IDisposable
{
    /// <summary>
    /// Given to the browser of this circuit, so its JavaScript reaches this instance only.
    /// </summary>
    private DotNetObjectReference<ThemeService> m_reference;

    /// <summary>
    /// Raised after each Couleur or Couleur_texte assignment and once more at the end of loading.
    /// </summary>
    public event Action OnChange;

    private bool m_textBlanc;
    private string m_couleur;
    private string m_couleur_texte;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IJSRuntime m_jsRuntime;
    private readonly IDialogService m_dialogService;
    private readonly NavigationManager _navigationManager;
    public Color Couleur_texte_color { get; set; }

    /// <summary>
    /// This is the lighter end of the gradient: each RGB channel is multiplied by 15 and capped at
    /// 255. So #102030 becomes rgb(240,255,255), and black stays rgb(0,0,0).
    /// </summary>
    public string m_couleur_deg_1
    {
        get
        {
            return GetLighterShade(m_couleur, 15);

        }
    }

    public string m_couleur_deg_2
    {
        get
        {
            return m_couleur;
        }
    }

    public ThemeService(IHttpContextAccessor httpContextAccessor, IJSRuntime jsRuntime, IDialogService dialogService, NavigationManager navigationManager)
    {
        _httpContextAccessor = httpContextAccessor;
        m_jsRuntime = jsRuntime;
        m_dialogService = dialogService;
        _navigationManager = navigationManager;

        // LoadInitialColor is async void, so the constructor returns at its first await. The
        // colours may still be null until that call finishes and OnChange fires.
        LoadInitialColor();

    }

    public string Couleur
    {
        get { return m_couleur; }
        // Each assignment saves to localStorage without being awaited and raises OnChange, even
        // when the value is unchanged.
        set
        {
            m_couleur = value;

            SaveColorInLocalStorage();
            NotifyStateChanged();
        }
    }

    public string Couleur_texte
    {
        get { return m_couleur_texte; }
        set
        {
            m_couleur_texte = value;

            SaveColorTexteInLocalStorage();
            NotifyStateChanged();
        }
    }

    public bool TextBlanc
    {
        get { return m_textBlanc; }
        set { m_textBlanc = value; }
    }

    /// <summary>
    /// The flag, the Color and the hex string are set together so they agree. The hex setter then
    /// saves and notifies.
    /// </summary>
    public async void ChangeTexteBlanc()
    {
        try
        {
            TextBlanc = true;
            Couleur_texte_color = Color.White;
            Couleur_texte = "#FFFFFF";
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(m_dialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    public async void ChangeTexteNoir()
    {
        try
        {
            TextBlanc = false;
            Couleur_texte_color = Color.Black;
            Couleur_texte = "#000000";
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(m_dialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    // Méthode pour notifier les changements
    private void NotifyStateChanged() => OnChange?.Invoke();

    private async void LoadInitialColor()
    {
        try
        {
            // Essaye de récupérer la couleur depuis le localStorage côté client
            try
            {
                // Reading localStorage needs JavaScript interop. When interop is unavailable, as
                // during prerendering, this throws and the inner catch applies defaults.
                string? storedColorInLocalStorage = await m_jsRuntime.InvokeAsync<string>("localStorage.getItem", "themeCouleur");

                if (!string.IsNullOrEmpty(storedColorInLocalStorage))
                {
                    // Assigning through the setter writes the value just read straight back to
                    // localStorage.
                    Couleur = storedColorInLocalStorage;
                }
                else
                {
                    Couleur = Constantes.Couleur_defaut;
                }

                string? storedColorTexte = await m_jsRuntime.InvokeAsync<string>("localStorage.getItem", "themeTexteCouleur");

                if (!string.IsNullOrEmpty(storedColorTexte))
                {
                    Couleur_texte = storedColorTexte;
                }
                else
                {
                    Couleur_texte = "#FFFFFF"; // Couleur blanche par défaut pour le texte
                }

                // Nécessaire pour l'appel JS vers C#
                m_reference = DotNetObjectReference.Create(this);
                // Registers this instance with the page script so it can call OnColorChanged;
                // Dispose releases the reference.
                await m_jsRuntime.InvokeVoidAsync("enregistrerThemeService", m_reference);
            }
            catch
            {
                // En cas d'échec (SSR), utilise la valeur par défaut
                m_couleur = Constantes.Couleur_defaut;
                // The background goes to the field directly, so nothing is saved or notified for
                // it. The text colour goes through the setter, which still attempts a save and
                // notifies.
                Couleur_texte = "#FFFFFF";
            }

            // This is an exact, case-sensitive comparison: only "#FFFFFF" selects white text. A
            // stored "#ffffff" gives TextBlanc false and black.
            if (Couleur_texte == "#FFFFFF")
            {
                TextBlanc = true;
                Couleur_texte_color = Color.White;
            }
            else
            {
                TextBlanc = false;
                Couleur_texte_color = Color.Black;
            }


            NotifyStateChanged();
        }
        catch (Exception ex)
        {
            // This outer fallback covers failures outside the interop block, such as a throwing
            // OnChange handler. It resets the colours and then shows an error dialog.
            m_couleur = Constantes.Couleur_defaut;
            Couleur_texte = "#FFFFFF"; // Couleur blanche par défaut pour le texte
            await ClassErreur.AfficheErreur(m_dialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    // Sauvegarde la couleur dans localStorage
    private async void SaveColorInLocalStorage()
    {
        try
        {
            await m_jsRuntime.InvokeVoidAsync("localStorage.setItem", "themeCouleur", m_couleur);
        }
        catch (Exception eex)
        {
            await ClassErreur.AfficheErreur(m_dialogService, "Erreur", eex.ToString(), false, true, false);
        }
    }

    private async void SaveColorTexteInLocalStorage()
    {
        try
        {
            await m_jsRuntime.InvokeVoidAsync("localStorage.setItem", "themeTexteCouleur", m_couleur_texte);
        }
        catch (Exception eex)
        {
            await ClassErreur.AfficheErreur(m_dialogService, "Erreur", eex.ToString(), false, true, false);
        }
    }

    // Méthode appelable depuis le JavaScript de ce circuit
    [JSInvokable]
    public Task OnColorChanged(string newColor)
    {
        // The work runs on the circuit's dispatcher that made the call, so OnChange subscribers
        // can render.
        return InvokeAsync(async () =>
        {
            // The Couleur setter already raises OnChange, so with the explicit call below,
            // subscribers run twice per change.
            Couleur = newColor;
            NotifyStateChanged();
        });
    }

    /// <summary>
    /// Awaits the delegate inline; no other scheduling is added here.
    /// </summary>
    private async Task InvokeAsync(Func<Task> func)
    {
        await func();
    }
    public void Dispose()
    {
        // m_reference is null when registration never ran, for example after an interop failure.
        m_reference?.Dispose();
    }

    private string GetLighterShade(string color, double factor = 1.5)
    {
        // Null or empty input is returned unchanged. ColorTranslator.FromHtml accepts "#RRGGBB"
        // and named colours, and throws on text it cannot parse.
        if (string.IsNullOrEmpty(color)) return color;

        // Convertit le code hexadécimal en Color
        Color baseColor = ColorTranslator.FromHtml(color);

        // Calculer une version plus claire (augmenter chaque composant RVB)
        int r = Math.Min((int)(baseColor.R * factor), 255);
        int g = Math.Min((int)(baseColor.G * factor), 255);
        int b = Math.Min((int)(baseColor.B * factor), 255);

        return $"rgb({r},{g},{b})";
    }
}
