/*
 * Produces two-letter lettering codes from 'AA' to 'ZZ', either as a whole sequence or as the
 * single code that follows a given one.
 */
namespace BraleZo.Siteweb.Classe.Compta;

public class Lettrage_Utils
{
    public static IEnumerable<string> Generate( string? premiere_lettre = null, string? seconde_lettre=null)
    {
        char premiere_lettre_Mini = !string.IsNullOrEmpty(premiere_lettre) ? premiere_lettre[0] : 'A'; 
        char seconde_lettre_Maxi = !string.IsNullOrEmpty(seconde_lettre) ? seconde_lettre[0] : 'Z';

        // Only the first character of premiere_lettre sets where the sequence starts; the second
        // letter always runs from 'A' to 'Z'.
        for (var first = premiere_lettre_Mini; first <= 'Z'; first++)
        {
            for (var second = 'A'; second <= 'Z'; second++)
            {
                 yield return first + second.ToString();
            }
        }
    }
    
    public static string? RecupLettrageSuivant(string? lettrage=null)
    {
        char premiere_lettre_Mini = 'A';
        char seconde_lettre_Maxi= 'Z';
        // A null, empty or one-character code gives 'AA'.
        if (!string.IsNullOrEmpty(lettrage) && lettrage.Length >= 2)
        {
            premiere_lettre_Mini = lettrage[0];
            seconde_lettre_Maxi = lettrage[1];
        }
        else
        {
            return new String(new[] { 'A', 'A' });
        }
        // 'ZZ' wraps round to 'AA'.
        if (premiere_lettre_Mini == 'Z' && seconde_lettre_Maxi == 'Z')
        {
            return new String(new[] { 'A', 'A' });
        }
        for (var first = premiere_lettre_Mini; first <= 'Z'; first++)
        {
            for (var second = 'A'; second <= 'Z'; second++)
            {
                // Returns the first code after the input: 'AB' gives 'AC', and 'AZ' moves on to
                // the next first letter to give 'BA'.
                if (first != premiere_lettre_Mini  || second > seconde_lettre_Maxi )
                {
                    return new String(new[] { first, second });
                }
            }
        }
        return null;
    }
}
