/*
 * Keeps the current company's short name for callers. It loads the name from the societe table
 * only when connection parameters exist and are marked usable.
 */
using BraleZo.Siteweb.Classe.Divers;
using Microsoft.JSInterop;
using System.Security.Policy;

namespace BraleZo.Siteweb.Services;

public class SocieteService
{
    private readonly IDataService m_dataService;
    private readonly ParametresService m_paramsService;
    public string? m_NomSociete { get; private set; }

    public SocieteService(IDataService dataService, ParametresService paramsService)
    {
        m_dataService = dataService;
        m_paramsService = paramsService;
    }

    public async Task RecupNomSocieteAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Without parameters or a working connection, the name is cleared and no query runs.
            if (m_paramsService.m_Parametres == null || !m_paramsService.m_params_connexion_ok)
            {
                m_NomSociete = null;
                return;
            }

            var result = await m_dataService.QueryFirstOrDefaultAsync<string>("SELECT soc_nom_courant from societe", cancellationToken);
            m_NomSociete = result;
        }
        catch (Exception e)
        {
            throw new Exception(e.ToString());
        }
    }

    public void InvalidateCache()
    {
        // The name stays null until RecupNomSocieteAsync loads it again.
        m_NomSociete = null;
    }
}
