/*
 * Gathers application-wide settings as mutable statics: grid text limits, cookie and idle
 * durations, request timeout, CSS sizes and colours. It also holds a few helpers. Coder_mdp turns
 * a password into a 10-character code using a fixed key, RgbIntVersHex formats a packed colour
 * integer, and SetInitialGridHeight calls a page script. Because the values are static, any change
 * applies to the whole process.
 */
using Microsoft.JSInterop;

namespace BraleZo.Siteweb.Classe.Divers
{
    public class Constantes
    {
        private const string cle = "nzertygtfcdxcvbn3456789071";
        public static int m_taille_ref_max { get; set; } = 19;                                   // Dans le datagrid, taille max d'une référence
        public static int m_taille_libelle_max { get; set; } = 30;                               // Dans le datagrid, taille max du libellé
        public static int m_duree_validation_cookie_util = 2;
        public static int m_delais_inactivite = 10;                                              // délais mort Session
        public static TimeSpan m_timeOut_timespan_requete = new TimeSpan(0, 0, 10); // temps de requête max
        /// <summary>
        /// Reads only the seconds component of the span, which is 10 for the current 10-second
        /// value.
        /// </summary>
        public static int m_timeOut_requete { get { return m_timeOut_timespan_requete.Seconds; } } // couverture pour les classe.
        public static string m_border_radius = "15px";
        public static string m_font_size_normal = "20px";
        public static string m_font_size_grid = "18px";
        public static string m_font_size_gros_titre = "40px";
        public static string m_font_size_titre = "30px";
        public static string m_font_size_titre_petit = "26px";
        public static double m_hauteur_ligne_grid_sel = 30; // hauteur des lignes du datagrid
        public static double m_hauteur_ligne_grid_sf = 30;  // hauteur des lignes du datagrid
        public static string m_padding_normal = "padding-normale";
        public static string m_marge_normale_valeur = "5px";

        public static string Couleur_defaut = "#1e90ff"; // Utilisé actuellement pour logo en bas à droite et indicateur de progression
        public static string Couleur_ligne_resume_balance = "#dcffdc";
        public static string Couleur_ligne_selection = "#ffa500";
        /// <summary>
        /// Lowercases the password, walks it from last character to first and shifts each character
        /// by its position plus 3. For example, "ab" becomes "ee" ('b'+0+3, 'a'+1+3). Byte casts
        /// wrap past 255, and non-ASCII characters encode as '?'.
        /// </summary>
        public static string Coder_mdp(string mdp)
        {
            try
            {
                // The output buffer holds 10 chars, so a password longer than 10 throws at
                // chaine[i], and the catch returns an empty string.
                int longueur = 10;
                char[] chaine = new char[longueur];
                char[] aCrypter = mdp.ToLower().ToCharArray();
                int i;
                string a = "";
                Byte[] tValeur, tCodeAsc = new Byte[1];
                byte b = 0;
                for (i = 0; i < aCrypter.Length; i++)
                {
                    tValeur = System.Text.Encoding.ASCII.GetBytes(aCrypter[aCrypter.Length - i - 1].ToString());
                    tCodeAsc[0] = (byte)(tValeur[0] + i + 3);
                    // b keeps only the last iteration's value, which is the last shifted byte plus
                    // its index plus 14. It stays 0 for an empty password and seeds the padding
                    // below.
                    b = (byte)(tCodeAsc[0] + i + 14);
                    chaine[i] = System.Text.Encoding.ASCII.GetChars(tCodeAsc)[0];
                    a = a + chaine[i];
                }

                // Shorter inputs are padded to 10 characters from the key. Each key character at
                // position j is offset by 2j plus b and taken modulo 126, and the raw key
                // character is used when the result falls below 33.
                if (mdp.Length < 10)
                {
                    for (int j = mdp.Length; j < longueur; j++)
                    {
                        byte[] c = System.Text.Encoding.ASCII.GetBytes(cle.Substring(j, 1));
                        byte[] d = new byte[1];
                        d[0] = (byte)((c[0] + (j * 2) + b) % 126);
                        if (d[0] < 33) { d = System.Text.Encoding.ASCII.GetBytes(cle.Substring(j, 1)); }
                        chaine[j] = System.Text.Encoding.ASCII.GetChars(d)[0];
                        a = a + chaine[j];
                    }
                }
                // Quotes are swapped for underscores after padding, so the code keeps its length.
                a = a.Replace("'", "_").Replace("\"", "_");
                return a;
            }
            catch (Exception) { return ""; }
        }
        public enum MODE_AFFICHAGE // Client = Client + CC. Général = Client + Clientèle Passagère générale
        {
            CLIENT,
            GENERAL,
            PERIODE,
            CLIENT_FOURNISSEUR
        }
        public enum UTILISATEUR_ROLE
        {
            ADMIN, // Role 0
            BRALEZO, // Role 1
            GERANT, // Role 2
            RESPONSABLE, // Role 3
            EMPLOYE_AUX_ECRITURES, // Role 4
            CAISSIER // Role 5
        }

        /// <summary>
        /// Takes red from bits 16-23, green from bits 8-15 and blue from bits 0-7, ignoring higher
        /// bits: 0x1E90FF gives "#1E90FF".
        /// </summary>
        public static string RgbIntVersHex(int rgbInt)
        {
            try
            {
                int r = (rgbInt >> 16) & 0xFF;
                int g = (rgbInt >> 8) & 0xFF;
                int b = rgbInt & 0xFF;
                return $"#{r:X2}{g:X2}{b:X2}";
            }
            catch (Exception)
            {

            }
            return null;
        }

        public static async Task SetInitialGridHeight(IJSRuntime jsRuntime)
        {
            // Needs a JavaScript function named setGridMinHeight on the page's window, called with
            // the element id "grid"; otherwise the call throws a JSException.
            await jsRuntime.InvokeVoidAsync("setGridMinHeight", "grid");
        }
    }
}
