/*
 * Declares theme state that consumers read and set: background and text colours, a white-text
 * flag, and two gradient colour strings.
 */
using System;

namespace BraleZo.Siteweb.Services
{
    public interface IThemeService
    {
        bool TextBlanc { get; set; }
        void ChangeTexteBlanc();
        void ChangeTexteNoir();
        string Couleur { get; set; }
        string Couleur_texte { get; set; }
        System.Drawing.Color Couleur_texte_color { get; set; }
        /// <summary>
        /// This event carries no argument, so subscribers cannot tell from it what changed.
        /// </summary>
        event Action OnChange;
        string m_couleur_deg_1 { get; }
        string m_couleur_deg_2 { get; }
    }
}
