using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Components.Dialog.Compta;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Popups;
using Syncfusion.Blazor;
using System.IO;
using System.Text;
using Syncfusion.Blazor.Navigations;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.DropDowns;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Authorization;
using Syncfusion.Blazor.Buttons;
using BraleZo.Siteweb.Classe.Compta;
#pragma warning disable 612
#pragma warning disable 618
#pragma warning disable IDE1006
#nullable disable
#pragma warning disable 1591

namespace BraleZo.Siteweb.Components.Pages.Compta.Saisie
{
	public partial class PageImportationFichierCSV : ComponentBase, IDisposable
	{
		#region Méthodes
		/// <summary>
		/// Méthode chargeant les valeurs de configuration marquées dans le fichier xml configuration
		/// </summary>
		private async void Charger_infos_config()
		{
			try
			{
				//Le fichier xml n'existe pas on le crée; sinon on le lit
				if (File.Exists(file_conf) == false || new FileInfo(file_conf).Length == 0)
				{
					// When the file is missing or has zero bytes, it is written from the current
					// field values, so the next load finds every element.
					await EcrireXML();
				}
				else
				{
					using (XmlTextReader XMLdoc = new XmlTextReader(file_conf))
					{
						// Elements are read in any order. Unknown names are ignored, and a name
						// that appears twice keeps its last value.
						while (XMLdoc.Read())
						{
							if (XMLdoc.NodeType == XmlNodeType.Element)
							{
								switch (XMLdoc.LocalName)
								{
									case "jo":
										// ReadString returns the element's text content, or an
										// empty string for an empty element. The fields are
										// therefore never null after a load.
										m_colonne_journal = XMLdoc.ReadString().Trim();
										break;
									case "date":
										m_colonne_date = XMLdoc.ReadString().Trim();
										break;
									case "lib":
										m_colonne_libelle = XMLdoc.ReadString().Trim();
										break;
									case "ref":
										m_colonne_reference = XMLdoc.ReadString().Trim();
										break;
									case "deb":
										m_colonne_debit = XMLdoc.ReadString().Trim();
										break;
									case "cred":
										m_colonne_credit = XMLdoc.ReadString().Trim();
										break;
									case "cpt":
										m_colonne_compte = XMLdoc.ReadString().Trim();
										break;
									case "contre":
										m_colonne_contrepartie = XMLdoc.ReadString().Trim();
										break;
									case "intit":
										m_colonne_intitule = XMLdoc.ReadString().Trim();
										break;
									case "lettrage":
										m_colonne_lettrage = XMLdoc.ReadString().Trim();
										break;
										//Fec importé
									case "numecr":
										m_colonne_num_ecr_fec = XMLdoc.ReadString().Trim();
										break;
									case "datevalid":
										m_colonne_date_valide_fec = XMLdoc.ReadString().Trim();
										break;
									case "cliCpt":
										m_client_quadra = XMLdoc.ReadString().Trim();
										break;
									case "auxi":
										m_colonne_auxi = XMLdoc.ReadString().Trim();
										break;
									case "divmontant":
										string scd = XMLdoc.ReadString().Trim();
										// An empty element means no divisor (null). A non-numeric
										// value makes Convert.ToInt32 throw, and the catch below
										// shows it. Loading stops there, so the elements after it
										// in the file are not read.
										m_valeur_diviser_montant = String.IsNullOrEmpty(scd) ? null : Convert.ToInt32(scd);
										break;
									case "cd":
										m_valeur_CD = XMLdoc.ReadString().Trim();
										break;
									default:
										break;
								}
							}
						}
					}
				}
			}
			//en cas d'exception
			catch (Exception ECharger_infos_config)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ECharger_infos_config.ToString(), false, true);
			}
		}


		/// <summary>
		/// Méthode écrivant les valeurs de configuration dans le fichier xml configuration
		/// </summary>
		/// <returns></returns>
		private async Task<bool> EcrireXML()
		{
			try
			{
				//On rentre dans le bloc using, le finaliseur FileStream sera appelé à la sortie du bloc, avant que la 
				//mémoire qui lui est affectée ne soit libérée par le recyclage automatique de la mémoire. 
				using (FileStream Myfilestream = new FileStream(file_conf, FileMode.Create, FileAccess.Write, FileShare.Read))
				{
					XmlWriterSettings Myxmlsetting = new XmlWriterSettings()
					{
						Indent = true,
						IndentChars = ("    "),
						Encoding = Encoding.UTF8
					};

					using (XmlWriter Thexmlwriter = XmlWriter.Create(Myfilestream, Myxmlsetting))
					{
						Thexmlwriter.WriteStartDocument();
						Thexmlwriter.WriteComment("Fichier de configuration de l'application import compta csv.");
						Thexmlwriter.WriteStartElement("configuration");
						Thexmlwriter.WriteElementString("jo", m_colonne_journal);
						Thexmlwriter.WriteElementString("date", m_colonne_date);
						Thexmlwriter.WriteElementString("lib", m_colonne_libelle);
						Thexmlwriter.WriteElementString("ref", m_colonne_reference);
						Thexmlwriter.WriteElementString("deb", m_colonne_debit);
						Thexmlwriter.WriteElementString("cred", m_colonne_credit);
						Thexmlwriter.WriteElementString("cpt", m_colonne_compte);
						Thexmlwriter.WriteElementString("contre", m_colonne_contrepartie);
						Thexmlwriter.WriteElementString("intit", m_colonne_intitule);
						Thexmlwriter.WriteElementString("lettrage", m_colonne_lettrage);
						Thexmlwriter.WriteElementString("numecr", m_colonne_num_ecr_fec);
						Thexmlwriter.WriteElementString("datevalid", m_colonne_date_valide_fec);
						Thexmlwriter.WriteElementString("cliCpt", m_client_quadra);
						Thexmlwriter.WriteElementString("auxi", m_colonne_auxi);
						// A null divisor is written as an empty element, which the loader reads
						// back as null. This keeps the round trip stable.
						Thexmlwriter.WriteElementString("divmontant", m_valeur_diviser_montant == null ? null : m_valeur_diviser_montant.ToString());
						// The element names written here must match the case labels in
						// Charger_infos_config, or the value is lost on the next load.
						Thexmlwriter.WriteElementString("cd", m_valeur_CD);
						Thexmlwriter.WriteEndElement();
						Thexmlwriter.WriteEndDocument();
					}
				}
				// Callers can use the return value to know whether the file was written. The error
				// has already been shown to the user by then.
				return true;
			}
			//en cas d'exception
			catch (Exception ECharger_infos_config)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ECharger_infos_config.ToString(), false, true);
				return false;
			}
		}

		/// <summary>
		/// Méthode : pour changer le code journal d'un ou de plusieurs écritures comptables
		/// </summary>
		private async void ChangerCodeJournal()
		{
			try
			{
				//Pas d'écriture lu ? On ne traite pas.
				if (m_liste_ecritures == null || m_liste_ecritures.Count <= 0)
				{
					return;
				}

				//Si l'utilisateur n'a pas saisi de code journal à remplacer on affiche un message et on ne traite pas.
				if (string.IsNullOrEmpty(m_remplacer_code_journal))
				{
					Snackbar.Add($"Vous devez renseigner le code journal à remplacer.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//Si l'utilisateur n'a pas saisi de code journal de remplacement on affiche un message et on ne traite pas.
				if (string.IsNullOrEmpty(m_remplacer_code_journal_nouveau))
				{
					Snackbar.Add($"Vous devez renseigner le nouveau code journal.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//Si le code journal dépasse 2 caractères affiche un message et on ne traite pas.
				if(m_remplacer_code_journal_nouveau.Length > 2)
				{
					Snackbar.Add($"Le nouveau code journal ne doit pas dépasser 2 caractères.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//Sinon on traite... on boucle sur les diffrentes écritures pour trouver chaque code journal à remplacer.
				for (int j = 0; j < m_liste_ecritures.Count; j++)
				{
					EcritureComptable ecr = m_liste_ecritures[j];
					// Matching trims both sides and ignores case, so only whole codes equal to the
					// searched code are changed. Partial matches are left alone.
					if(string.IsNullOrEmpty(ecr.Ec_journal) == false && ecr.Ec_journal.ToUpperInvariant().Trim() == m_remplacer_code_journal.ToUpperInvariant().Trim())
					{
						// Example: journal "AC" with search "AC" and new code "VT" gives "VT".
						ecr.Ec_journal = ecr.Ec_journal.Replace(m_remplacer_code_journal.Trim(), m_remplacer_code_journal_nouveau.Trim(), StringComparison.OrdinalIgnoreCase);
					}
				}

				await m_grid_ecritures.Refresh();
			}
			catch (Exception EChangerCodeJournal)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", EChangerCodeJournal.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode : pour modifier une référence d'un ou plusieurs écritures comptables
		/// </summary>
		private async void ModifRef()
		{
			try
			{
				//Pas d'écriture lu ? On ne traite pas.
				if (m_liste_ecritures == null || m_liste_ecritures.Count <= 0)
				{
					return;
				}

				//Si l'utilisateur n'a pas saisi de référence à remplacer on affiche un message et on ne traite pas.
				if (string.IsNullOrEmpty(m_remplacer_ref))
				{
					Snackbar.Add($"Vous devez renseigner la référence ou une partie de la référence à remplacer.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//Si la référence de remplacement dépasse 10 caractères affiche un message et on ne traite pas.
				if (m_remplacer_ref_nouveau.Length > 10)
				{
					Snackbar.Add($"La nouvelle référence ne doit pas dépasser 10 caractères.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//Sinon on traite... on boucle sur les diffrentes écritures pour trouver chaque code journal à remplacer.
				for (int j = 0; j < m_liste_ecritures.Count; j++)
				{
					EcritureComptable ecr = m_liste_ecritures[j];
					//Si la ref est une partie seulement de la ref d'une écriture on remplace la partie maj et min confondue. la replace méthode de String n'est pas sensible à la casse.
					if (string.IsNullOrEmpty(ecr.Ec_ref) == false && ecr.Ec_ref.Trim().ToUpperInvariant().Contains(m_remplacer_ref.Trim().ToUpperInvariant()))
					{
						// Replace changes every occurrence in the reference. Example: "FAC-FAC1"
						// with "FAC" replaced by "AV" gives "AV-AV1".
						string new_ref = ecr.Ec_ref.Replace(m_remplacer_ref.Trim(), m_remplacer_ref_nouveau.Trim(), StringComparison.OrdinalIgnoreCase);
						ecr.Ec_ref = new_ref;
					}
					// Every row is flagged again, not just the changed ones. Ec_pbm becomes "O"
					// when the reference is longer than 10 characters.
					if (string.IsNullOrEmpty(ecr.Ec_ref) || ecr.Ec_ref.Length <= 10)
					{
						ecr.Ec_pbm = "";
					}
					else
					{
						ecr.Ec_pbm = "O";
					}
				}

				await m_grid_ecritures.Refresh();
			}
			catch (Exception EModifRef)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", EModifRef.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode : pour modifier un libellé d'un ou plusieurs écritures comptables
		/// </summary>
		private async void ModifLib()
		{
			try
			{
				//Pas d'écriture lu ? On ne traite pas.
				if (m_liste_ecritures == null || m_liste_ecritures.Count <= 0)
				{
					return;
				}

				//Si l'utilisateur n'a pas saisi de référence à remplacer on affiche un message et on ne traite pas.
				if (string.IsNullOrEmpty(m_remplacer_lib))
				{
					Snackbar.Add($"Vous devez renseigner le libellé à remplacer.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//Si le libellé de remplacement dépasse 30 caractères affiche un message et on ne traite pas.
				if (m_remplacer_lib_nouveau.Length > 30)
				{
					Snackbar.Add($"Le nouveau libellé ne doit pas dépasser 30 caractères.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//Sinon on traite... on boucle sur les diffrentes écritures pour trouver chaque code journal à remplacer.
				for (int j = 0; j < m_liste_ecritures.Count; j++)
				{
					EcritureComptable ecr = m_liste_ecritures[j];
					//Si la ref est une partie seulement de la ref d'une écriture on remplace la partie maj et min confondue. la replace méthode de String n'est pas sensible à la casse.
					if (string.IsNullOrEmpty(ecr.Ec_libelle) == false && ecr.Ec_libelle.Trim().ToUpperInvariant().Contains(m_remplacer_lib.Trim().ToUpperInvariant()))
					{
						string new_lib = ecr.Ec_libelle.Replace(m_remplacer_lib.Trim(), m_remplacer_lib_nouveau.Trim(), StringComparison.OrdinalIgnoreCase);
						ecr.Ec_libelle = new_lib;
					}
				}

				await m_grid_ecritures.Refresh();
			}
			catch (Exception EModifComtpe)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", EModifComtpe.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode : pour changer les n° de comptes d'un ou plusieurs écritures comptables
		/// </summary>
		private async void ModifCompte()
		{
			try
			{
				//Pas d'écriture lu ? On ne traite pas.
				if (m_liste_ecritures == null || m_liste_ecritures.Count <= 0)
				{
					return;
				}

				//Si l'utilisateur n'a pas saisi de référence à remplacer on affiche un message et on ne traite pas.
				if (string.IsNullOrEmpty(m_remplacer_compte))
				{
					Snackbar.Add($"Vous devez renseigner le numéro du compte à remplacer.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//Si la nouveau numéro de compte est vide on affiche un message et on ne traite pas
				if (string.IsNullOrEmpty(m_remplacer_compte_nouveau))
				{
					Snackbar.Add($"Vous devez renseigner le nouveau numéro du compte.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//Sinon on traite... on boucle sur les diffrentes écritures pour trouver chaque code journal à remplacer.
				for (int j = 0; j < m_liste_ecritures.Count; j++)
				{
					EcritureComptable ecr = m_liste_ecritures[j];
					//Si la ref est une partie seulement de la ref d'une écriture on remplace la partie maj et min confondue. la replace méthode de String n'est pas sensible à la casse.
					if (string.IsNullOrEmpty(ecr.Ec_poste.ToString()) == false)
					{
						if (ecr.Ec_poste.ToString().Trim().ToUpperInvariant().Contains(m_remplacer_compte.Trim().ToUpperInvariant()))
						{
							// Example: poste 41100000 with "411" replaced by "401" gives
							// "40100000", stored as 40100000.
							string new_compte = ecr.Ec_poste.ToString().Replace(m_remplacer_compte.Trim(), m_remplacer_compte_nouveau.Trim());
							// When the result is not a valid int, Convert.ToInt32 throws. The
							// catch shows the error, and rows before this one keep their new
							// value.
							ecr.Ec_poste = Convert.ToInt32(new_compte);
						}
					}
				}

				await m_grid_ecritures.Refresh();
			}
			catch (Exception EModifComtpe)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", EModifComtpe.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode : pour raccourcir chaque libellés des écritures comptables
		/// </summary>
		private async void RaccourcirLib()
		{
			try
			{
				//Pas d'écriture lu ? On ne traite pas.
				if (m_liste_ecritures == null || m_liste_ecritures.Count <= 0)
				{
					return;
				}

				//Si l'utilisateur n'a pas saisi de valeur, on revoie un message d'erreur.
				if (m_raccoucir_libelle_valeur == null)
				{
					Snackbar.Add($"Vous devez renseigner une valeur supérieure à 0.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//Si la valeur == 0 on envoie un message d'erreur
				if (m_raccoucir_libelle_valeur <= 0)
				{
					Snackbar.Add($"La longueur du libellé ne peut pas être inférieure ou égale à 0.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//sinon on traite
				int val_max = Convert.ToInt32(m_raccoucir_libelle_valeur);
				for (int j = 0; j < m_liste_ecritures.Count; j++)
				{
					EcritureComptable ecr = m_liste_ecritures[j];
					if (string.IsNullOrEmpty(ecr.Ec_libelle) == false && ecr.Ec_libelle.Trim().Length > val_max)
					{
						// The label is trimmed first, then cut. Example: a 40-character label with
						// a maximum of 30 keeps its first 30 characters. Labels that are already
						// short enough keep their surrounding spaces.
						ecr.Ec_libelle = ecr.Ec_libelle.Trim().Substring(0, val_max);
					}
				}

				await m_grid_ecritures.Refresh();
			}
			catch (Exception ERaccourcirLib)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ERaccourcirLib.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode : pour raccourcir chaque intitulés des écritures comptables
		/// </summary>
		private async void RaccourcirIntitule()
		{
			try
			{
				//Pas d'écriture lu ? On ne traite pas.
				if (m_liste_ecritures == null || m_liste_ecritures.Count <= 0)
				{
					return;
				}

				//Si l'utilisateur n'a pas saisi de valeur, on revoie un message d'erreur.
				if (m_intitule_taille_valeur == null)
				{
					Snackbar.Add($"Vous devez renseigner une valeur supérieure à 0.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//Si la valeur == 0 on envoie un message d'erreur
				if (m_intitule_taille_valeur <= 0)
				{
					Snackbar.Add($"La longueur de l'intitulé ne peut pas être inférieure ou égale à 0.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//sinon on traite
				int val_max = Convert.ToInt32(m_intitule_taille_valeur);
				for (int j = 0; j < m_liste_ecritures.Count; j++)
				{
					EcritureComptable ecr = m_liste_ecritures[j];
					if (string.IsNullOrEmpty(ecr.Pc_intitule) == false && ecr.Pc_intitule.Trim().Length > val_max)
					{
						// Same rule as for labels. The trimmed intitulé is cut to its first
						// val_max characters.
						ecr.Pc_intitule = ecr.Pc_intitule.Trim().Substring(0, val_max);
					}
				}

				await m_grid_ecritures.Refresh();
			}
			catch (Exception ERaccourcirIntitule)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ERaccourcirIntitule.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode : pour raccourcir chaque références des écritures comptables
		/// </summary>
		private async void RaccourcirRefs()
		{
			try
			{
				//Pas d'écriture lu ? On ne traite pas.
				if (m_liste_ecritures == null || m_liste_ecritures.Count <= 0)
				{
					return;
				}

				//Si l'utilisateur n'a pas saisi de valeur, on revoie un message d'erreur.
				if (m_raccoucir_ref_valeur == null || m_raccoucir_ref_valeur <= 0)
				{
					Snackbar.Add($"Vous devez obligatoirement renseigner la référence actuelle à modifier et la nouvelle référence.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//sinon on traite
				int val_max = Convert.ToInt32(m_raccoucir_ref_valeur);
				for (int j = 0; j < m_liste_ecritures.Count; j++)
				{
					EcritureComptable ecr = m_liste_ecritures[j];
					if (string.IsNullOrEmpty(ecr.Ec_ref) == false && ecr.Ec_ref.Trim().Length > val_max)
					{
						// Example: reference "FACTURE2024" with a maximum of 8 becomes "FACTURE2".
						ecr.Ec_ref = ecr.Ec_ref.Trim().Substring(0, val_max);
					}
				}

				await m_grid_ecritures.Refresh();
			}
			catch (Exception ERaccourcirRefs)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ERaccourcirRefs.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode : pour affecter le même numéro de client à plusieurs écritures
		/// </summary>
		private async void AffecterNumCli()
		{
			try
			{
				//Pas d'écriture lu ? On ne traite pas.
				if (m_liste_ecritures == null || m_liste_ecritures.Count <= 0)
				{
					return;
				}

				//L'utilisateur ne veut pas renseigné de valeur dans le champ ? Demande de confirmation avant de continuer, car tout sera supprimé.
				if (string.IsNullOrEmpty(m_affecter_num_cli))
				{
					// An empty client number means clearing it on every row, so the user must
					// confirm with OUI. Closing the box counts as a refusal.
					bool? retour = await DialogService.ShowMessageBox(
					$"ATTENTION",
					$"Vous n'avez pas renseigné de numéro client.\n\nEtes-vous sur de vouloir supprimer le numéro client pour toutes les écritures comptables ?",
					yesText: "OUI", noText: "NON"
					);

					if (retour != true)
					{
						Snackbar.Add($"Vous avez annulé la suppression du numéro client pour toutes les écritures comptables.", Severity.Warning);
						Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
						return;
					}
				}

				//Il veut ajouter un numéro client pour toutes les écritures comptables alors on affecte et on remplace
				for (int j = 0; j < m_liste_ecritures.Count; j++)
				{
					EcritureComptable ecr = m_liste_ecritures[j];
					// The same number is written to every row, whether or not the row already had
					// one.
					if (string.IsNullOrEmpty(m_affecter_num_cli))
					{
						ecr.Ec_Client = default;
					}
					else
					{
						ecr.Ec_Client = Convert.ToInt32(m_affecter_num_cli);
					}
				}

				await m_grid_ecritures.Refresh();
			}
			catch (Exception EAffecterNumCli)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", EAffecterNumCli.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode : qui est appelée lorsque l'utilisateur modifie la valeur d'un code journal dans la Combo-Box
		/// </summary>
		private async void OnComboBox_Journal_ValueSelect(SelectEventArgs<JournalComptable> args)
		{
			try
			{	//Mise à jour des journaux des écritures comptables avec le journal sélectionné dans la Combo-Box
				// UpdateJournalEcritures decides whether the new journal is kept. On false, the
				// combo is set back to the last journal that was accepted.
				if (await UpdateJournalEcritures(args.ItemData))
				{
					//il se passe un chose pas très catholique avec la Combo-Box de Syncfusion qui appelle la méthode "OnComboBox_CodeEcran_ValueSelect"
					//pour un argument identique même lorsque l'utilisateur modifie la valeur de la Combo-Box. Cela semblerait normal, le problème c'est que
					//la méthode est appelée sans prévenir en fin de méthode alors que la valeur de "args.ItemData" n'a pas changé par rapport à la fois d'avant...
					//C'est un peu compliqué tout ça. 
					//Du coup, il faut garder en mémoire la dernière valeur "args.ItemData" sélectionnée pour remttre la bonne valeur derrière.
					m_comboBox_journal_selectionne_precedent = args.ItemData;
				}
				else
				{
					//On met directement la valeur du composant à la dernière valeur sélectionnée par l'utilisateur s'il s'est passé un problème dans 
					//la mise à jour des journaux des écritures comptables.
					m_comboBox_journal_selectionne = m_comboBox_journal_selectionne_precedent;
				}
				// The combo value may have been changed in code just above, so a render is forced
				// to show it.
				StateHasChanged();
			}
			catch (Exception EOnComboBox_Journal_ValueSelect)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", EOnComboBox_Journal_ValueSelect.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode qui est appelée lorsqu'un parametre de configuration a été modifié (les paramètres sont dans le fichier xml).
		/// </summary>
		private async Task ConfigModif()
		{
			try
			{
				//on ecrit le fichier xml des paramètres de configuration
				await EcrireXML();
			}
			catch (Exception EConfigModif)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", EConfigModif.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode appelé lorsuqe chaque ligne est créée de la grille des écritures comptables. Elle sert à colorier les écritures qui ont le même place pour vérification
		/// </summary>
		private async void RowBound(RowDataBoundEventArgs<EcritureComptable> args)
		{
			try
			{
				//Les lignes à "C" donc colorier en blanc
				if (args.Data.Ec_tag == "C")
				{
					args.Row.AddClass("tag-C");
				}

				//Si le place est en doublons
				if (args.Data.Ec_doublons > 0)
				{
					args.Row.AddClass("doublons");
				}
			}
			catch (Exception ERowBound)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ERowBound.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode appelée lorsque l'utilisatur clique sur le boutton supprimer dans une ligne de la grille
		/// </summary>
		private async Task OnCommandClicked(CommandClickEventArgs<EcritureComptable> args)
		{
			try
			{
				if (args.CommandColumn.Type == CommandButtonType.Delete)
				{
					//on annule l'action par défaut du bouton de commande, nous allos le faire nous mêmes si l'utilisateur confirme
					args.Cancel = true;

					//Récupère la ligne de la grille sur laquelle a cliqué l'utilisateur
					var item = args.RowData;

					bool resultat = false;
					resultat = (await DialogService.ShowMessageBox(
						$"ATTENTION",
						$"Etes-vous sur de vouloir supprimer la ligne ayant pour référence: {item.Ec_ref} ?",
						yesText: "OUI", cancelText: "NON"
					)).GetValueOrDefault();

					//Si oui on supprime la ligne de la grille des écritures
					if (resultat)
					{
						// The row is deleted through the grid by its Ec_index key, so the grid and
						// its data source stay in step.
						await m_grid_ecritures.DeleteRecordAsync("Ec_index", item);
					}
				}
			}
			catch (Exception ECommandClicked)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ECommandClicked.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode appelée lorsqu'une ligne de la grille est créée, cette méthode va servir à colorier des valeurs (ref oubien journaux) si elles dépassent le nombre de caractères autorisé.
		/// </summary>
		private async void CustomizeCell(QueryCellInfoEventArgs<EcritureComptable> args)
		{
			try
			{
				//Si l'argument est vide on ne fait rien on sort directement
				if (args == null)
					return;

				EcritureComptable item = args.Data;

				//Si les datas sont vides on ne traite pas
				if (item == null)
				{
					return;
				}
				
				//si on è la colonne des références
				if(args.Column.Field == "Ec_ref")
				{
					//si la référence est vide ou < 10 caractères on ne colorie pas
					if (string.IsNullOrEmpty(item.Ec_ref) || item.Ec_ref.Length <= 10){ }
					//sinon on colorie en rouge
					else
					{
						args.Cell.AddClass("pbm");
					}
				}

				//si on è la colonne des journaux
				if (args.Column.Field == "Ec_journal")
				{
					//si le journal est vide ou < 2 caractères on ne colorie pas
					if (string.IsNullOrEmpty(item.Ec_journal) || item.Ec_journal.Length <= 2){ }
					//sinon on colorie en rouge
					else
					{
						args.Cell.AddClass("pbm");
					}
				}

				//si on è la colonne des libellés
				if (args.Column.Field == "Ec_libelle")
				{
					//si le libellé est < à 30 caractères on ne colorie pas
					if (string.IsNullOrEmpty(item.Ec_libelle) || item.Ec_libelle.Length <= 30) { }
					//sinon on colorie en rouge
					else
					{
						args.Cell.AddClass("pbm");
					}
				}

			}
			catch (Exception ECustomizeCell)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ECustomizeCell.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode utilisée pour supprimer l'écriture sélectionnée
		/// </summary>
		private async void SupprimerEcritureSeletionnee()
		{
			try
			{
				//Récupère l'écritures sélectionnée
				int index = m_grid_ecritures.SelectedRowIndex;
				//Si l'index == -1 alors on n'est pas censé être là (aucune écriture sélectionnée)
				if (index < 0 || index > m_liste_ecritures.Count)
				{
					Snackbar.Add($"Suppression de l'écriture sélectionnée annulée. Aucun objet de type 'EcritureComptable' n'a été trouvé.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				// The entry is read from m_liste_ecritures by the grid index, so the grid's row
				// order must match the list's.
				EcritureComptable ecr = m_liste_ecritures[index];

				/*Demande de confirmation avant de supprimer*/
				bool? confirm = await DialogSfService.ConfirmAsync($"Etes-vous sur de vouloir supprimer l'écritures {ecr.Ec_libelle} ayant la " +
							$"référence '{ecr.Ec_ref}' ?", $"SUPPRESSION",
							new Syncfusion.Blazor.Popups.DialogOptions()
							{
								PrimaryButtonOptions = new DialogButtonOptions() { Content = "OUI" },
								CancelButtonOptions = new DialogButtonOptions() { Content = "NON" }
							});

				//Clique sur non
				if (confirm != true)
				{
					Snackbar.Add($"Vous avez annulé la suppression de l'écriture.", Severity.Warning);
					Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
					return;
				}

				//clique sur oui on supprime
				m_liste_ecritures.Remove(ecr);
				//Rafraichissement de la grille après suppression
				await m_grid_ecritures.Refresh();

				Snackbar.Add($"Suppression effectuée avec succès.", Severity.Success);
				Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
			}
			catch (Exception ESupprimerEcritureSeletionnee)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ESupprimerEcritureSeletionnee.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode appelée avant que l'utilisateur n'effectue des modifications dans une cellule. On va stocker l'ancien N° de poste dans temple_cell_value s'il y avait déjà
		/// une valeur.
		/// </summary>
		private async void OnCellEdit(CellEditArgs<EcritureComptable> args)
		{
			try
			{
				// This calls a JavaScript function named "select" with the column name each time a
				// cell goes into edit mode.
				await JSRuntime.InvokeVoidAsync("select", args.ColumnName);

				//si l'utilisateur est sur une cellule contenant le poste comptable et que la valeur n'est pas null
				//on stocke l'information
				if (args.ColumnName == "Ec_poste")
				{
					if (args.Value != null)
					{
						// The previous poste is kept only when the cell had a value. Otherwise
						// m_temp_cell_value keeps whatever an earlier edit stored.
						m_temp_cell_value = args.Value.ToString();
					}
				}
			}
			catch (Exception EOnCellEdit)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", EOnCellEdit.ToString(), false, true);
			}
		}

		/// <summary>
		/// Méthode appelée lorsque l'utilisateur modifie la valeur d'une cellule dans la grille des écritures comptables.
		/// </summary>
		public async Task OnCellSaveHandler(CellSaveArgs<EcritureComptable> args)
		{
			//Une sélection est déjà en cours, on ne traite pas
			if (m_selection_en_cours)
			{
				return;
			}
			try
			{
				// Re-entrancy guard. UpdateCellAsync and EndEditAsync below can raise the
				// cell-save event again while this call is still awaiting. The flag makes those
				// nested calls return at once. Every exit path must leave it cleared.
				m_selection_en_cours = true;

				//On récupères l'index de la ligne à partir de la clé primaire auto-générée (2 peut être que comme ça c'est plus rapide que de récupèrer la ligne qui va nous donner l'index de grille)
				int index = await m_grid_ecritures.GetRowIndexByPrimaryKeyAsync(args.RowData.Num_ligne);

				//si l'utilisateur modifie le poste comptable dans une cellule
				if (args.ColumnName != null && args.ColumnName.Equals("Ec_poste"))
				{
					string poste_select = args.Value?.ToString();
					// The poste is captured before the edit is applied so it can be restored if
					// the dialog is closed without a choice.
					int? start_poste = args.RowData.Ec_poste;

					//Si la le poste comptable est vide on ne traite pas
					if (string.IsNullOrEmpty(poste_select))
					{
						return;
					}

					//Si le poste comptable ne contient pas que des chiffres on ne traite pas
					int outInt = 0;
					// Only values that parse as an int get past this point. Anything else, or an
					// overflowing number, leaves the cell as the grid saved it.
					if (int.TryParse(poste_select, out outInt) == false)
					{
						return;
					}

                    // A value of exactly 8 digits is taken as a complete account number and
                    // written straight into the cell. No dialog opens for it. Shorter or longer
                    // numbers go through the chart-of-accounts search below.
                    if (poste_select.ToString().Length == 8)
                    {
						await m_grid_ecritures.UpdateCellAsync(index, "Ec_poste", outInt);
						return;
                    }

					//sinon on appelle la boit de dialogue des postes comptables
					MudBlazor.DialogOptions m_options = new MudBlazor.DialogOptions() { BackdropClick = false, CloseButton = false, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true };
					var parameters = new DialogParameters();
					parameters.Add("m_searchString", poste_select);
					parameters.Add("m_forcer_selection", false);
					// The typed text is passed in as the search filter so the dialog opens already
					// narrowed. With m_forcer_selection false, the user may close it without
					// picking an account, and the return value is then null.
					IDialogReference dialog = await DialogService.ShowAsync<DialogPlanComptable2>("Sélection d'un plan comptable", parameters, m_options);
					PlanComptable poste = await dialog.GetReturnValueAsync<PlanComptable>();

					//Si on a bien un résultat on met à jour la cellule par le poste comptable sélectionné 
					if (poste is not null)
					{
						await m_grid_ecritures.UpdateCellAsync(index, "Ec_poste", poste.Pc_poste);
					}
					//sinon on remet l'ancienne valeur
					else 
					{
						// Cancelling the save and rewriting the old poste undoes the typed value.
						// When the row had no poste before (null), only the cancel applies.
						args.Cancel = true;
						if (start_poste != null)
						{
							await m_grid_ecritures.UpdateCellAsync(index, "Ec_poste", start_poste);
						}
					}
					//Fini on termine la cellule en cours
					await m_grid_ecritures.EndEditAsync();
				}
			}
			catch (Exception EOnCellSaveHandler)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", EOnCellSaveHandler.ToString(), false, true);
			}
			finally
			{
				// This runs on every exit, including the early returns inside the try and the
				// exceptions. The guard is therefore never left set, which would otherwise block
				// all later edits.
				m_selection_en_cours = false;
			}
		}
		#endregion
	}
}
