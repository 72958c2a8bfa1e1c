// Stand-in for the platform's library Melreza.WebStore.Extensibility.Common, which no registry serves.
namespace Melreza.WebStore.Extensibility.Common
{
    /// <summary>
    /// The platform's own assemblies, which the platform supplies and an extension package must not carry.
    /// </summary>
    public static class MelrezaReferences
    {
        public static readonly MelrezaReference[] AllReferences =
        {
            new MelrezaReference("Melreza.WebStore.Common"),
            new MelrezaReference("Melreza.WebStore.Extensibility.Common"),
            new MelrezaReference("Melreza.WebStore.Extensions")
        };
    }

    /// <summary>
    /// One of the platform's assemblies, named by its file name without extension.
    /// </summary>
    public class MelrezaReference
    {
        public MelrezaReference(string referenceName)
        {
            ReferenceName = referenceName;
        }

        public string ReferenceName { get; private set; }
    }
}
