/*
 * Updates the version in the AssemblyFileVersion and/or AssemblyVersion attributes of an
 * AssemblyInfo file and exposes that version through the Version output. For each enabled
 * attribute, ModifyAssemblyInfo either reuses the current version without writing, when no Version
 * was supplied and the file changed recently, or rewrites every match. The new value is the
 * supplied Version, or the file's version with its last part optionally incremented. Version is
 * set by the first pass, so the second pass writes that same value.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.IO;

namespace Melreza.WebStore.Extensibility.MsBuild.Tasks
{
    public class SetAssemblyVersion : Task
    {
        /// <summary>
        /// The interval defaults to 60 seconds. NewBuildInterval takes TimeSpan.Parse text such as
        /// "00:02:00".
        /// </summary>
        private TimeSpan _newBuildInterval = TimeSpan.FromSeconds(60);

        [Required]
        public ITaskItem AssemblyInfoFileName { get; set; }

        public bool IncreaseVersionNumber { get; set; }

        public bool SetAssemblyFileVersionAttribute { get; set; }

        public bool SetAssemblyVersionAttribute { get; set; }

        [Output]
        public string Version { get; set; }

        public string NewBuildInterval
        {
            get
            {
                return _newBuildInterval.ToString();
            }
            set
            {
                _newBuildInterval = TimeSpan.Parse(value);
            }
        }

        public override bool Execute()
        {
            // The file version runs first. The Version it sets makes the AssemblyVersion pass skip
            // the interval check and copy the same value.
            if (SetAssemblyFileVersionAttribute)
            {
                ModifyAssemblyInfo(@"AssemblyFileVersion");
            }
            if (SetAssemblyVersionAttribute)
            {
                ModifyAssemblyInfo(@"AssemblyVersion");
            }
            return true;
        }

        private void ModifyAssemblyInfo(string attributeName)
        {
            var fileName = AssemblyInfoFileName.ItemSpec;
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                // A missing file throws instead of logging, which fails the build.
                throw new ArgumentException(string.Format("filename : '{0}' is missing", fileName));
            }

            var versionRegex = new Regex(attributeName + @"\(""(.*)(\.)(\d+)""\)");

            var content = File.ReadAllText(fileName);
            var match = versionRegex.Match(content);
            if (match.Success)
            {
                var fileInfo = new FileInfo(fileName);
                
                var useLastBuild = Version == null && DateTime.Now - fileInfo.LastWriteTime < this._newBuildInterval;
                if(useLastBuild)
                {
                    Version = string.Format("{0}.{1}", match.Groups[1].Value, match.Groups[3].Value);
                    return;
                }

                var newContent = versionRegex.Replace(content,
                                                                  m =>
                                                                  {
                                                                      string newVersion = null;
                                                                      // The outer match is read, not m, so every
                                                                      // occurrence gets the version derived from the first
                                                                      // one.
                                                                      var buildNumber = int.Parse(match.Groups[3].Value);
                                                                      var projectVersion = match.Groups[1].Value;
                                                                      
                                                                      if (Version != null)
                                                                      {
                                                                          newVersion = Version;
                                                                      }
                                                                      else
                                                                      {
                                                                        newVersion = string.Format("{0}.{1}", projectVersion, IncreaseVersionNumber ? buildNumber + 1 : buildNumber);
                                                                          Version = newVersion;
                                                                      }
                                                                      
                                                                      return string.Format("{0}(\"{1}\")", attributeName, newVersion);
                                                                  });

                // Attributes are cleared so a read-only file can be written, and the originals are
                // restored even if the write fails.
                var attributes = fileInfo.Attributes;
                try
                {
                    fileInfo.Attributes = FileAttributes.Normal;
                    File.WriteAllText(fileName, newContent);
                }
                finally
                {
                    fileInfo.Attributes = attributes;
                }
            }
        }
    }
}
