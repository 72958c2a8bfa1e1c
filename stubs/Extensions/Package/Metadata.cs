// Stand-in for the platform's library Melreza.WebStore.Extensions, which no registry serves.
using System.Runtime.Serialization;

namespace Melreza.WebStore.Extensions.Package
{
    /// <summary>
    /// The metadata written into a package.
    /// </summary>
    [DataContract]
    public class Metadata
    {
        [DataMember]
        public CoreMetadata Core { get; set; }

        [DataMember]
        public ExtendedMetadata ExtendedMetadata { get; set; }
    }

    /// <summary>
    /// The package's code, version and scope.
    /// </summary>
    [DataContract]
    public class CoreMetadata
    {
        [DataMember]
        public string Code { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public PackageScope Scope { get; set; }
    }

    /// <summary>
    /// Whatever the project holds as extended metadata, kept as read and written back unchanged.
    /// </summary>
    [DataContract]
    public class ExtendedMetadata : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }
}
