/*
 * Decrypts a key file with Rijndael in CBC mode, imports the result as a PKCS#8 ECDSA private key
 * and caches it in a static field, then signs UTF-8 strings into Base64 signatures and checks such
 * signatures against data. Signer and Verifier both load the key on first use through
 * RecupererCle, so no call order is required. Failures are not thrown to the caller: the exception
 * text goes into ClassVente.mess_erreur, a dialog is shown, and an empty string or false is
 * returned.
 */
using BraleZo.Siteweb.Services;
using MudBlazor;
using System.Security.Cryptography;
using System.Text;

namespace BraleZo.Siteweb.Classe.Norme
{
    public class ClassBib
    {
        /// <summary>
        /// Their UTF-8 bytes are used directly as the decryption key and IV, so each byte length
        /// must be one the cipher accepts (16 bytes for the IV with the default 128-bit block), or
        /// CreateDecryptor throws.
        /// </summary>
        static string strc = "KEY_PLACEHOLDER!", striv = "IV_PLACEHOLDER16";
        /// <summary>
        /// This is a relative path, so it resolves against the process working directory, which is
        /// why the error message reports Directory.GetCurrentDirectory.
        /// </summary>
        static string path = "cipher\\confdata.ini";

        /// <summary>
        /// Holds the imported key for every caller in the process. It stays null until RecupererCle
        /// succeeds and is then reused without rereading the file.
        /// </summary>
        static CngKey clu = null;

        public static async Task<bool> RecupererCle( IDialogService dialogService)
        {
            try
            {
                if (!File.Exists(path))
                {
                    ClassVente.mess_erreur = "Le dossier et fichier clé est introuvable sur le serveur !\nVous ne pourrez pas enregistrer de vente , veuillez prevenir votre fournisseur ! \nLe dossier est manquant dans le dossier : " + Directory.GetCurrentDirectory();
                    if (ClassVente.AfficheMessageBox)
                    {
                        // Strips the relative file part from the full path, so the dialog shows
                        // only the folder where the cipher directory is expected.
                        await ClassErreur.AfficheErreur(dialogService, "Erreur", "Le dossier et fichier clé est introuvable !\nVeuillez fermer le programme et prevenir votre fournisseur !\n" + Path.GetFullPath(path).Replace( "cipher\\confdata.ini",""), false, true, false);
                    }
                    return false;
                }
                byte[] encryptedBytes = File.ReadAllBytes(path);
                byte[] key = Encoding.UTF8.GetBytes(strc);
                byte[] iv = Encoding.UTF8.GetBytes(striv);

                RijndaelManaged rm = new()
                {
                    Mode = CipherMode.CBC
                };

                ICryptoTransform decryptor = rm.CreateDecryptor(key, iv);
                MemoryStream ms = new(encryptedBytes);
                CryptoStream cs = new(ms, decryptor, CryptoStreamMode.Read);
                byte[] decryptedBytes = new byte[encryptedBytes.Length];

                // Utilisez une variable pour stocker la longueur lues
                int bytesRead = 0, lus;
                // Read may return fewer bytes than asked, so the loop keeps filling from offset
                // bytesRead until Read returns 0. Padding removal means the plaintext is never
                // longer than the ciphertext, so a buffer sized on the encrypted length is large
                // enough.
                while ((lus = cs.Read(decryptedBytes, bytesRead, decryptedBytes.Length - bytesRead)) > 0)
                { bytesRead += lus; }

                ms.Close();
                cs.Close();

                byte[] prblob = decryptedBytes;
                var cl = CngKey.Import(prblob, CngKeyBlobFormat.Pkcs8PrivateBlob);
                // The cache is set only after Import succeeds, so a failed import leaves clu as it
                // was.
                clu = cl;
                return true;
            }
            catch (Exception e)
            {
                ClassVente.mess_erreur = e.ToString();
                await ClassErreur.AfficheErreur(dialogService, "Erreur Signature electronique", e.ToString(), false, true, false);
                return false;
            }
        }

        public static async Task<string> Signer(string st, IDialogService dialogService)
        {
            try
            {
                if (clu == null)
                {
                    var ret = await RecupererCle(dialogService);
                    if (ret == false)
                    {
                        // The note is appended rather than assigned, so the cause already written
                        // by RecupererCle stays in front of it.
                        ClassVente.mess_erreur += "\nFichier Clé non trouvé ou clé non générée ";
                        return "";
                    }
                }
                using (ECDsaCng cng = new(clu))
                {
                    cng.HashAlgorithm = CngAlgorithm.Sha256;
                    byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(st);
                    byte[] signedBytes = cng.SignData(dataBytes);
                    string signature = Convert.ToBase64String(signedBytes);
                    return signature;
                }
            }
            catch (Exception e)
            {
                ClassVente.mess_erreur = e.ToString();
                await ClassErreur.AfficheErreur(dialogService, "Signature electronique ", e.ToString(), false, true, false);
                return "";
            }
        }

        public static async Task<bool> Verifier(string data, string signature, IDialogService dialogService)
        {
            bool resultat = false;
            try
            {

                byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
                // Decoding happens before the key is loaded, so a malformed Base64 signature
                // throws FormatException and ends in the catch, which returns false.
                byte[] signedBytes = Convert.FromBase64String(signature);

                if (clu == null)
                {
                    var ret = await RecupererCle(dialogService);
                    if (ret == false)
                    { await ClassErreur.AfficheErreur(dialogService, "Signature electronique ", "Probleme récupération clé  résultat faux !!!", false, true, false); }
                }
                using (ECDsaCng cng = new(clu))
                {
                    if (cng.VerifyData(dataBytes, signedBytes))
                        resultat = true;
                    else
                        resultat = false;
                }
                return resultat;
            }
            catch (Exception e)
            {
                ClassVente.mess_erreur = e.ToString();
                await ClassErreur.AfficheErreur(dialogService, "Signature electronique ", e.ToString(), false, true, false);
                return false;
            }
        }
    }
}
