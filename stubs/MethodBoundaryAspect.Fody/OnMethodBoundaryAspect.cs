// Stand-in for the MethodBoundaryAspect.Fody package (not served here): only the base type that
// the project's LogAttribute derives from. No weaver runs, so the aspect marks methods only.
namespace MethodBoundaryAspect.Fody.Attributes
{
    /// <summary>Base class of method-boundary aspects.</summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property, AllowMultiple = false)]
    public abstract class OnMethodBoundaryAspect : Attribute
    {
    }
}
