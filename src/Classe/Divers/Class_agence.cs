/*
 * Holds one process-wide static agency id, which is zero until assigned.
 */
namespace BraleZo.Siteweb.Classe.Divers
{
    public class Class_agence
    {
        public static int ag_id = 0;
    }
}
