using MethodBoundaryAspect.Fody.Attributes;

namespace BraleZo.Siteweb.Classe.Divers
{
    /// <summary>
    /// Logging aspect of the project; methods that must not be logged carry it with
    /// AttributeExclude set.
    /// </summary>
    public class LogAttribute : OnMethodBoundaryAspect
    {
        /// <summary>Excludes the marked method from logging.</summary>
        public bool AttributeExclude { get; set; }
    }
}
