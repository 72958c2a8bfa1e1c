/*
 * Builds a .magpkg package into DestinationFolder, named from PackageName and the primary
 * assembly's file version. Any existing file with that name is deleted first. Core metadata holds
 * the code, the version and a scope taken from IsPlatformExtension. Extended metadata is read from
 * the project file's ProjectExtensions flavor properties. PackageBuilder then receives the primary
 * assembly, the resource assemblies, the reference assemblies not listed in
 * MelrezaReferences.AllReferences, and the content files under paths relative to
 * ContentItemBasePath, and writes the package out.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;
using Melreza.WebStore.Common;
using Melreza.WebStore.Extensibility.Common;
using Melreza.WebStore.Extensions;
using Melreza.WebStore.Extensions.Package;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Melreza.WebStore.Extensibility.MsBuild.Tasks
{
    public class BuildPackage : Task
    {
        /// <summary>
        /// Guid of the flavor which create/update project items
        /// Must be consistent in other extension projects and old version has to be added here if ProjectFlavorGuid changed
        /// </summary>
        private static readonly Guid _melrezaProjectFlavorGuid = new Guid("471EC4BB-E47E-4229-A789-D1F5F83B52D4");

        private ITaskItem[] _resourceAssemblies;
        private ITaskItem[] _referenceAssemblies;
        private ITaskItem[] _contents;

        public ITaskItem PrimaryAssembly { get; set; }

        public ITaskItem[] ResourceAssemblies
        {
            get
            {
                return _resourceAssemblies ?? Enumerable.Empty<ITaskItem>().ToArray();
            }
            set
            {
                _resourceAssemblies = value;
            }
        }

        public ITaskItem[] ReferenceAssemblies
        {
            get
            {
                return _referenceAssemblies ?? Enumerable.Empty<ITaskItem>().ToArray();
            }
            set
            {
                _referenceAssemblies = value;
            }
        }

        public ITaskItem[] Contents
        {
            get
            {
                return _contents ?? Enumerable.Empty<ITaskItem>().ToArray();
            }
            set
            {
                _contents = value;
            }
        }

        public ITaskItem ContentItemBasePath { get; set; }

        public ITaskItem PackageName { get; set; }

        public ITaskItem DestinationFolder { get; set; }

        public ITaskItem MSBuildProjectFullPath { get; set; }

        public ITaskItem IsPlatformExtension { get; set; }

        public string Configuration { get; set; }

        public string Platform { get; set; }

        public override bool Execute()
        {

            // DestinationFolder, PrimaryAssembly and PackageName have no fallback, so each must be
            // set or this throws.
            var outputDirectory = DestinationFolder.ItemSpec;

            var assembly = PrimaryAssembly.ItemSpec;
            var assemblyVersion = AssemblyExtension.GetFileVersion(assembly);

            string packageFile = Path.Combine(outputDirectory, string.Format("{0}.{1}.magpkg", PackageName.ItemSpec, assemblyVersion));
            // With the old package removed first, a failure in the steps below leaves no stale
            // package of this version behind.
            if (File.Exists(packageFile))
            {
                File.Delete(packageFile);
            }

            var packageMetadata = new Metadata();
            packageMetadata.Core = GetPackageMetadata();
            packageMetadata.ExtendedMetadata = GetPackageExtendedMetadata();

            using (var builder = new PackageBuilder(packageMetadata))
            {
                builder.AddAssembly(File.OpenRead(assembly));

                foreach (var resource in ResourceAssemblies)
                {
                    builder.AddResourceAssemblies(File.OpenRead(resource.ItemSpec));
                }

                var predefinedAssemblies = MelrezaReferences.AllReferences;
                // A reference is skipped when its file name without extension matches a predefined
                // reference name, ignoring case. For example, "C:\lib\Foo.Bar.dll" is compared as
                // "Foo.Bar".
                foreach (var item in ReferenceAssemblies.Where(o => !predefinedAssemblies.Any(r => r.ReferenceName.Equals(Path.GetFileNameWithoutExtension(o.ItemSpec), StringComparison.OrdinalIgnoreCase)))
                )
                {
                    builder.AddReferenceAssemblies(File.OpenRead(item.ItemSpec));
                }

                foreach (var item in Contents)
                {
                    // The base path's length is cut off the front, so every content path must
                    // start with ContentItemBasePath. With base "C:\p\" and item "C:\p\img\a.png"
                    // the result is "img\a.png". A base without a trailing separator leaves a
                    // leading backslash, and an item shorter than the base throws.
                    var relativePath = item.ItemSpec.Substring(ContentItemBasePath.ItemSpec.Length);
                    builder.AddContent(relativePath, File.OpenRead(item.ItemSpec));
                }

                using (var output = File.Open(packageFile, FileMode.Create))
                {
                    builder.Build(output);
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the package metadata.
        /// </summary>
        /// <returns>Package metadata</returns>
        private CoreMetadata GetPackageMetadata()
        {
            Log.LogMessage(MessageImportance.Low, @"PrimaryAssembly : '{0}', PackageName : '{1}', MSBuildProjectFullPath : '{2}'", PrimaryAssembly, PackageName, MSBuildProjectFullPath);

            var assembly = PrimaryAssembly.ItemSpec;
            var assemblyVersion = AssemblyExtension.GetFileVersion(assembly);

            Log.LogMessage(MessageImportance.Low, @"PrimaryAssembly : '{0}', Version : '{1}'", assembly, assemblyVersion);

            // info for serialization
            var packageMetadata = new CoreMetadata
            {
                Code = PackageName.ItemSpec,
                Version = assemblyVersion
            };
            // A missing flag means User scope. bool.TryParse accepts "true" or "false" in any
            // case. Any other value logs an error but still returns the metadata, with Scope left
            // at its default.
            if(IsPlatformExtension!=null)
            {
                bool isPlatformExtension;
                if(bool.TryParse(IsPlatformExtension.ItemSpec, out isPlatformExtension))
                {
                    packageMetadata.Scope = isPlatformExtension ? PackageScope.Platform : PackageScope.User;
                }
                else
                {
                Log.LogError("Extension is invalid. IsPlatformExtension is not a valid boolean. MSBuildProjectFullPath : {0}", MSBuildProjectFullPath);
                }

            }
            else
            {
                packageMetadata.Scope = PackageScope.User;
            }

            return packageMetadata;
        }

        private ExtendedMetadata GetPackageExtendedMetadata()
        {
            // The project is loaded into a private collection, which is disposed when this method
            // returns.
            using (var projectCollection = new ProjectCollection())
            {
                var currentProject = projectCollection.LoadProject(MSBuildProjectFullPath.ItemSpec);
                if (currentProject == null)
                {
                    // Each null return from here on means the package is built without extended
                    // metadata.
                    return null;
                }

                var extentionsElement = currentProject.Xml.Children.OfType<ProjectExtensionsElement>().FirstOrDefault();
                if (extentionsElement == null)
                {
                    return null;
                }

                if(string.IsNullOrWhiteSpace(extentionsElement.Content))
                {
                    return null;
                }

                var xmlDocument = new XmlDocument();
                // Without a resolver, external DTDs and entities in the content are not fetched
                // while parsing.
                xmlDocument.XmlResolver = null;

                try
                {
                    xmlDocument.LoadXml(extentionsElement.Content);
                }
                catch (Exception ex)
                {
                    var exception = new Exception("Invalid XML in projectExtension", ex);
                    // Malformed extension XML is only a warning, so the package is still built.
                    Log.LogWarningFromException(exception);
                    return null;
                }

                // The root must be the first child node. A leading XML declaration or comment
                // makes this check fail.
                if (xmlDocument.FirstChild == null || xmlDocument.FirstChild.Name != "VisualStudio")
                {
                    return null;
                }

                XmlNode flavorPropertiesNode = null;

                // Only the first FlavorProperties node whose GUID attribute parses to the flavor
                // GUID is used. Nodes with no GUID, a malformed GUID or another GUID are skipped.
                foreach (XmlNode flavorNode in xmlDocument.FirstChild.ChildNodes)
                {
                    if (flavorNode.Name != "FlavorProperties")
                    {
                        continue;
                    }
                    var attributes = flavorNode.Attributes.Cast<XmlAttribute>().Where(a => a.Name == "GUID");
                    var guidAttribute = attributes.FirstOrDefault();
                    if (guidAttribute == null)
                    {
                        continue;
                    }
                    Guid flavorGuid = Guid.Empty;
                    if (!Guid.TryParse(guidAttribute.Value, out flavorGuid) || _melrezaProjectFlavorGuid != flavorGuid)
                    {
                        continue;
                    }
                    flavorPropertiesNode = flavorNode;
                    break;
                }
                if (flavorPropertiesNode == null)
                {
                    return null;
                }

                // The Lazy just wraps the project that is already loaded, for the handler's
                // constructor.
                var properties = new ConfigurationPropertiesHandler(new Lazy<Project>(() => currentProject));
                properties.LoadFlavorProperties(flavorPropertiesNode.InnerXml);

                // The ExtendedMetadata property holds XML in the DataContractSerializer format for
                // ExtendedMetadata.
                string packageExtendedMetadataXml = properties.PropertyValue("ExtendedMetadata");
                if (string.IsNullOrEmpty(packageExtendedMetadataXml))
                {
                    return null;
                }

                DataContractSerializer serializer = new DataContractSerializer(typeof(ExtendedMetadata));
                using (var stream = new MemoryStream())
                {
                    // Save leaves the stream at its end, so it is rewound before ReadObject reads
                    // it back.
                    XElement.Parse(packageExtendedMetadataXml).Save(stream);
                    stream.Flush();
                    stream.Seek(0L, SeekOrigin.Begin);
                    return (ExtendedMetadata)serializer.ReadObject(stream);
                }
            }
        }
    }
}
