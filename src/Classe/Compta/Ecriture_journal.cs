namespace BraleZo.Siteweb.Classe.Compta;

public class Ecriture_journal
{ 
    // CREATE TABLE public.ecriture_journal ( :
    public int ec_poste { get; set; } // ec_poste integer NOT NULL,

    public DateTime ec_date_ecr { get; set; } // ec_date_ecr date NOT NULL,
    public string ec_journal { get; set; } // ec_journal character varying(254) COLLATE pg_catalog."default" DEFAULT NULL::character varying,
    public string ec_libelle { get; set; } // ec_libelle character varying(254) COLLATE pg_catalog."default" DEFAULT NULL::character varying,
    public string ec_ref { get; set; } // ec_ref character varying(254) COLLATE pg_catalog."default" DEFAULT NULL::character varying,
    /// <summary>
    /// numeric(11,2) allows at most nine digits before the decimal point, so the largest storable
    /// amount is 999,999,999.99.
    /// </summary>
    public decimal ec_montant { get; set; } // ec_montant numeric(11,2) NOT NULL DEFAULT 0,
    /// <summary>
    /// One character; in these models "D" puts ec_montant in the debit column and "C" in the credit
    /// column.
    /// </summary>
    public string ec_deb_cred { get; set; } // ec_deb_cred character varying(1) COLLATE pg_catalog."default" NOT NULL,
    public string ec_lettrage { get; set; } // ec_lettrage character varying(20) COLLATE pg_catalog."default" DEFAULT NULL::character varying,
    public string ec_intitule { get; set; } // ec_intitule character varying(254) COLLATE pg_catalog."default", // uniquement si ec_poste n'est pas dans la table plan_comptable

    public DateTime ec_date_let { get; set; } // ec_date_let date,
    public short ec_util { get; set; } // ec_util smallint NOT NULL DEFAULT 0,
    public DateTime ec_date_util { get; set; } // ec_date_util date,
    public string ec_exo_cpt { get; set; } // ec_exo_cpt character varying(1) COLLATE pg_catalog."default",
    public string ec_lt { get; set; } // ec_lt character varying(1) COLLATE pg_catalog."default",
    public int ec_ag { get; set; } // ec_ag integer NOT NULL DEFAULT '-1'::integer
    public DateTime ec_date_valid { get; set; } // ec_date_valid date,
    public DateTime ec_date_piece { get; set; } // ec_date_piece date,
    public int ec_num_ecr { get; set; } // ec_num_ecr 
    public int ec_id { get; set; } // ec_id serial

    /// <summary>
    /// Member-wise copy; every copied member is a value type or a string, so changing the copy
    /// never alters the original.
    /// </summary>
    public Ecriture_journal Clone()
    {
        return new Ecriture_journal
        {
            ec_poste = this.ec_poste,
            ec_date_ecr = this.ec_date_ecr,
            ec_journal = this.ec_journal,
            ec_libelle = this.ec_libelle,
            ec_ref = this.ec_ref,
            ec_montant = this.ec_montant,
            ec_deb_cred = this.ec_deb_cred,
            ec_lettrage = this.ec_lettrage,
            ec_intitule = this.ec_intitule,
            ec_date_let = this.ec_date_let,
            ec_util = this.ec_util,
            ec_date_util = this.ec_date_util,
            ec_exo_cpt = this.ec_exo_cpt,
            ec_lt = this.ec_lt,
            ec_ag = this.ec_ag,
            ec_date_valid = this.ec_date_valid,
            ec_date_piece = this.ec_date_piece,
            ec_num_ecr = this.ec_num_ecr,
            ec_id = this.ec_id
        };
    }
    /// <summary>
    /// Builds a new list of new entries, in the same order and with the same length as the source;
    /// a null list or a null element throws.
    /// </summary>
    public static List<Ecriture_journal> CopieProfonde(List<Ecriture_journal> liste_source)
    {
        // Capacity is preset to the source count so the list never grows while it is being filled.
        var liste_copie = new List<Ecriture_journal>(liste_source.Count);
        for (int i = 0; i < liste_source.Count; i++)
        {
            var e = liste_source[i];
            liste_copie.Add(new Ecriture_journal
            {
                ec_poste = e.ec_poste,
                ec_date_ecr = e.ec_date_ecr,
                ec_journal = e.ec_journal,
                ec_libelle = e.ec_libelle,
                ec_ref = e.ec_ref,
                ec_montant = e.ec_montant,
                ec_deb_cred = e.ec_deb_cred,
                ec_lettrage = e.ec_lettrage,
                ec_intitule = e.ec_intitule,
                ec_date_let = e.ec_date_let,
                ec_util = e.ec_util,
                ec_date_util = e.ec_date_util,
                ec_exo_cpt = e.ec_exo_cpt,
                ec_lt = e.ec_lt,
                ec_ag = e.ec_ag,
                ec_date_valid = e.ec_date_valid,
                ec_date_piece = e.ec_date_piece,
                ec_num_ecr = e.ec_num_ecr,
                ec_id = e.ec_id
            });
        }
        return liste_copie;
    }
}
