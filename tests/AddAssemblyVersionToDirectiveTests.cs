#if NETFRAMEWORK
using System.IO;
using Melreza.WebStore.Extensions;
using Microsoft.Build.Utilities;
using Xunit;

namespace Melreza.WebStore.Extensibility.MsBuild.Tasks.Tests
{
    /// <summary>
    /// .NET Framework only: the task loads the referenced assemblies in a secondary AppDomain.
    /// </summary>
    public class AddAssemblyVersionToDirectiveTests
    {
        [Fact]
        public void NamesTheAssemblyAndVersionOfTheDirectivesType()
        {
            var page = Path.GetTempFileName();
            File.WriteAllText(page, "<%@ Page Language=\"C#\" Inherits=\"melreza.webstore.extensions.packagescope\" %>\n<%@ Control Inherits=\"Shop.Cart\" %>");
            var task = new AddAssemblyVersionToDirective
            {
                BuildEngine = new TestBuildEngine(),
                Files = new[] { new TaskItem(page) },
                ReferencedAssemblies = new[] { new TaskItem(typeof(PackageScope).Assembly.Location) },
                AssemblyName = "Shop",
                Version = "1.2"
            };

            Assert.True(task.Execute());

            Assert.Equal("<%@ Page Language=\"C#\" Inherits=\"melreza.webstore.extensions.packagescope,Melreza.WebStore.Common,Version=1.0.0.0\" %>\n<%@ Control Inherits=\"Shop.Cart,Shop,Version=1.2.0.0\" %>", File.ReadAllText(page));
        }
    }
}
#endif
