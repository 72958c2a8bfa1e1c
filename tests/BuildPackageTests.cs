using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Melreza.WebStore.Extensions;
using Microsoft.Build.Utilities;
using Xunit;

namespace Melreza.WebStore.Extensibility.MsBuild.Tasks.Tests
{
    public class BuildPackageTests
    {
        private const string Project =
            "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><ProjectExtensions><VisualStudio>" +
            "<FlavorProperties GUID=\"{471EC4BB-E47E-4229-A789-D1F5F83B52D4}\"><ExtendedMetadata>" +
            "&lt;ExtendedMetadata xmlns=\"http://schemas.datacontract.org/2004/07/Melreza.WebStore.Extensions.Package\"&gt;&lt;Author&gt;Ann&lt;/Author&gt;&lt;/ExtendedMetadata&gt;" +
            "</ExtendedMetadata></FlavorProperties></VisualStudio></ProjectExtensions></Project>";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        private BuildPackage Task(string isPlatformExtension)
        {
            Directory.CreateDirectory(Path.Combine(_folder, "content", "img"));
            Directory.CreateDirectory(Path.Combine(_folder, "de"));
            File.WriteAllText(Path.Combine(_folder, "content", "img", "a.png"), "png");
            File.WriteAllText(Path.Combine(_folder, "de", "Shop.resources.dll"), "de");
            File.WriteAllText(Path.Combine(_folder, "Shop.csproj"), Project);
            return new BuildPackage
            {
                BuildEngine = new TestBuildEngine(),
                PrimaryAssembly = new TaskItem(typeof(BuildPackage).Assembly.Location),
                ResourceAssemblies = new[] { new TaskItem(Path.Combine(_folder, "de", "Shop.resources.dll")) },
                ReferenceAssemblies = new[] { new TaskItem(typeof(Assert).Assembly.Location), new TaskItem(typeof(PackageScope).Assembly.Location) },
                Contents = new[] { new TaskItem(Path.Combine(_folder, "content", "img", "a.png")) },
                ContentItemBasePath = new TaskItem(Path.Combine(_folder, "content") + Path.DirectorySeparatorChar),
                PackageName = new TaskItem("Shop"),
                DestinationFolder = new TaskItem(_folder),
                MSBuildProjectFullPath = new TaskItem(Path.Combine(_folder, "Shop.csproj")),
                IsPlatformExtension = new TaskItem(isPlatformExtension)
            };
        }

        [Fact]
        public void PacksTheExtensionWithItsMetadata()
        {
            Assert.True(Task("true").Execute());

            using (var archive = ZipFile.OpenRead(Path.Combine(_folder, "Shop.1.0.0.0.magpkg")))
            {
                var names = archive.Entries.Select(o => o.FullName).OrderBy(o => o).ToArray();
                Assert.Equal(new[] { "assembly/Melreza.WebStore.Extensibility.MsBuild.Tasks.dll", "content/img/a.png", "metadata.xml", "references/xunit.assert.dll", "resources/de/Shop.resources.dll" }, names);
                var metadata = new StreamReader(archive.GetEntry("metadata.xml").Open()).ReadToEnd();
                Assert.Contains("<Code>Shop</Code>", metadata);
                Assert.Contains("<Scope>Platform</Scope>", metadata);
                Assert.Contains("<Version>1.0.0.0</Version>", metadata);
#if NET
                // Mono's LoadProject returns an empty project, so only .NET reads the extended metadata.
                Assert.Contains("<Author>Ann</Author>", metadata);
#endif
            }
        }

        [Fact]
        public void LogsAnErrorForAnIsPlatformExtensionThatIsNoBoolean()
        {
            var task = Task("yes");

            task.Execute();

            Assert.Equal(1, ((TestBuildEngine)task.BuildEngine).Errors);
        }
    }
}
