// Stand-in for the platform's library Melreza.WebStore.Extensions, which no registry serves.
namespace Melreza.WebStore.Extensions
{
    /// <summary>
    /// Who an extension package is installed for.
    /// </summary>
    public enum PackageScope
    {
        User,
        Platform
    }
}
