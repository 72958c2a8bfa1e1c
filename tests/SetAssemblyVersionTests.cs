/*
 * Checks the SetAssemblyVersion task against a temporary AssemblyInfo text whose two attributes
 * both hold 1.0.0.4. Each test builds the task through Task, runs Execute, then compares the
 * task's Version output and the file's text with what it expects.
 */
using System;
using System.IO;
using Microsoft.Build.Utilities;
using Xunit;

namespace Melreza.WebStore.Extensibility.MsBuild.Tasks.Tests
{
    public class SetAssemblyVersionTests
    {
        private const string AssemblyInfo = "[assembly: AssemblyVersion(\"1.0.0.4\")]\n[assembly: AssemblyFileVersion(\"1.0.0.4\")]\n";

        private static SetAssemblyVersion Task(string fileName)
        {
            return new SetAssemblyVersion
            {
                BuildEngine = new TestBuildEngine(),
                AssemblyInfoFileName = new TaskItem(fileName),
                IncreaseVersionNumber = true,
                SetAssemblyFileVersionAttribute = true,
                SetAssemblyVersionAttribute = true
            };
        }

        [Fact]
        public void RaisesTheLastNumberOfBothAttributes()
        {
            var fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, AssemblyInfo);
            File.SetLastWriteTime(fileName, DateTime.Now.AddHours(-1));
            var task = Task(fileName);

            Assert.True(task.Execute());

            Assert.Equal("1.0.0.5", task.Version);
            Assert.Equal(AssemblyInfo.Replace("1.0.0.4", "1.0.0.5"), File.ReadAllText(fileName));
        }

        [Fact]
        public void KeepsTheVersionOfAFileWrittenWithinNewBuildInterval()
        {
            var fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, AssemblyInfo);
            var task = Task(fileName);
            // The file was written moments ago, inside this ten-minute interval, so the test
            // expects both the version and the text to stay at 1.0.0.4.
            task.NewBuildInterval = "00:10:00";

            Assert.True(task.Execute());

            Assert.Equal("1.0.0.4", task.Version);
            Assert.Equal(AssemblyInfo, File.ReadAllText(fileName));
        }

        [Fact]
        public void ThrowsForAMissingFile()
        {
            Assert.Throws<ArgumentException>(() => Task(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cs")).Execute());
        }
    }
}
