namespace BraleZo.Siteweb.Interfaces
{
    /// <summary>
    /// Interface des objets comptables
    /// </summary>
    public interface IParentComptable
    {
        /// <summary>
        /// True when the object already has accounting entries.
        /// </summary>
        bool m_contient_ecritures { get; }
    }
}
