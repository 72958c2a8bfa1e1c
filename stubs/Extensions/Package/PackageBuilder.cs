// Stand-in for the platform's library Melreza.WebStore.Extensions, which no registry serves.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;

namespace Melreza.WebStore.Extensions.Package
{
    /// <summary>
    /// Collects the parts of an extension package and writes them as a zip archive.
    /// </summary>
    public class PackageBuilder : IDisposable
    {
        private readonly Metadata _metadata;
        private readonly List<KeyValuePair<string, Stream>> _entries = new List<KeyValuePair<string, Stream>>();

        public PackageBuilder(Metadata metadata)
        {
            _metadata = metadata;
        }

        public void AddAssembly(Stream stream)
        {
            _entries.Add(new KeyValuePair<string, Stream>("assembly/" + FileName(stream), stream));
        }

        public void AddResourceAssemblies(Stream stream)
        {
            // Satellites sit in a folder named after their culture, which keeps two of one name apart.
            var culture = Path.GetFileName(Path.GetDirectoryName(((FileStream)stream).Name));
            _entries.Add(new KeyValuePair<string, Stream>("resources/" + culture + "/" + FileName(stream), stream));
        }

        public void AddReferenceAssemblies(Stream stream)
        {
            _entries.Add(new KeyValuePair<string, Stream>("references/" + FileName(stream), stream));
        }

        public void AddContent(string relativePath, Stream stream)
        {
            _entries.Add(new KeyValuePair<string, Stream>("content/" + relativePath.Replace('\\', '/'), stream));
        }

        /// <summary>
        /// Writes the metadata and every part added so far into the output as a zip archive.
        /// </summary>
        public void Build(Stream output)
        {
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                using (var metadataStream = archive.CreateEntry("metadata.xml").Open())
                {
                    new DataContractSerializer(typeof(Metadata)).WriteObject(metadataStream, _metadata);
                }
                foreach (var entry in _entries)
                {
                    using (var entryStream = archive.CreateEntry(entry.Key).Open())
                    {
                        entry.Value.CopyTo(entryStream);
                    }
                }
            }
        }

        public void Dispose()
        {
            foreach (var entry in _entries)
            {
                entry.Value.Dispose();
            }
        }

        private static string FileName(Stream stream)
        {
            return Path.GetFileName(((FileStream)stream).Name);
        }
    }
}
