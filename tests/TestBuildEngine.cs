/*
 * Stands in for MSBuild's build engine in the tests. Tasks log through it, and it counts only
 * errors, which BuildPackageTests reads to check that a bad IsPlatformExtension logs exactly one.
 */
using System;
using System.Collections;
using Microsoft.Build.Framework;

namespace Melreza.WebStore.Extensibility.MsBuild.Tasks.Tests
{
    /// <summary>
    /// The part of MSBuild that a task talks to while it runs: counts the errors it logs.
    /// </summary>
    internal class TestBuildEngine : IBuildEngine
    {
        public int Errors { get; private set; }

        public bool ContinueOnError
        {
            get { return false; }
        }

        public int LineNumberOfTaskNode
        {
            get { return 0; }
        }

        public int ColumnNumberOfTaskNode
        {
            get { return 0; }
        }

        public string ProjectFileOfTaskNode
        {
            get { return "test.proj"; }
        }

        public void LogErrorEvent(BuildErrorEventArgs e)
        {
            // Each logged error adds one, while warnings, messages and custom events are dropped.
            Errors++;
        }

        public void LogWarningEvent(BuildWarningEventArgs e)
        {
        }

        public void LogMessageEvent(BuildMessageEventArgs e)
        {
        }

        public void LogCustomEvent(CustomBuildEventArgs e)
        {
        }

        public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs)
        {
            // Building another project has no meaning here, so a call throws instead of returning
            // a result.
            throw new NotSupportedException();
        }
    }
}
