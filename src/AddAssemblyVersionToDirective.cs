/*
 * Rewrites the Page, Control, Master, WebHandler and WebService directives in each listed file so
 * that the Class or Inherits type name carries an assembly name and version. Execute creates a
 * separate AppDomain and makes a TypeResolver inside it, then loads every referenced assembly
 * there for reflection only. For each directive, a regex evaluator asks the resolver which loaded
 * assembly defines the type and writes that assembly's name and version. If no assembly defines
 * it, the evaluator writes AssemblyName and the normalized Version instead. Each file is rewritten
 * in place, and the domain is unloaded even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Melreza.WebStore.Common;
using Melreza.WebStore.Extensibility.MsBuild.Tasks.Extensions;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;

namespace Melreza.WebStore.Extensibility.MsBuild.Tasks
{
    public class AddAssemblyVersionToDirective : Task
    {
        private ITaskItem[] _files;
        private ITaskItem[] _referencedAssemblies;

        public ITaskItem[] Files
        {
            get
            {
                // An unset item list comes back as an empty array, so the Select in Execute never
                // sees null.
                return _files ?? Enumerable.Empty<ITaskItem>().ToArray();
            }
            set
            {
                _files = value;
            }
        }

        public ITaskItem[] ReferencedAssemblies
        {
            get
            {
                return _referencedAssemblies ?? Enumerable.Empty<ITaskItem>().ToArray();
            }
            set
            {
                _referencedAssemblies = value;
            }
        }

        public string Version { get; set; }

        public string AssemblyName { get; set; }

        public override bool Execute()
        {
            string assemblyVersion = new Version(Version).ToAssemblyVersionString();

            // assemblies files cant be loaded.
            // so we load assemblies in another domain
            var domain = AppDomain.CreateDomain(GetType().Name);

            try
            {
                // load assemblies to find 
                var resolverType = typeof(TypeResolver);
                // TypeResolver derives from MarshalByRefObject, so this returns a proxy and every
                // call on it runs inside the new domain.
                var typeResolver = domain.CreateInstanceFromAndUnwrap(resolverType.Assembly.Location, resolverType.FullName) as TypeResolver;
                // Distinct drops repeated paths so one file is not loaded twice.
                typeResolver.LoadAssemblies(ReferencedAssemblies.Select(o => o.ItemSpec).Distinct().ToArray());


                var matchExpresions = new Dictionary<string, string>
                {
                    {"<%@ *(Page|Control|Master|WebHandler|WebService) ([^<>]*)(Class|Inherits)=\"([^\",]+)\"([^%]*)%>", "<%@ $1 $2$3=\"$4,{0},Version={1}\"$5%>"},
                };

                // for each aspx file
                foreach (var item in Files.Select(o => o.ItemSpec))
                {
                    var aspxContent = File.ReadAllText(item);

                    // modify content
                    foreach (var matchExpression in matchExpresions)
                    {
                        aspxContent =
                            Regex.Replace(aspxContent, matchExpression.Key,
                                          match =>
                                          {
                                              var className = match.Groups[4].Value;

                                              // find item name in referenced assemblies
                                              var part = string.Empty;
                                              AssemblyName assemblyName = null;

                                              // The type is found in a referenced assembly, so
                                              // that assembly's own name and version are used;
                                              // otherwise the task-level AssemblyName and version
                                              // apply.
                                              if(typeResolver.TryResolveType(className, out assemblyName))
                                              {
                                                  part = string.Format(matchExpression.Value,
                                                      assemblyName.Name,
                                                      assemblyName.Version.ToString());
                                              }
                                              else
                                              {
                                                  part = string.Format(matchExpression.Value,
                                                      AssemblyName,
                                                      assemblyVersion);
                                              }
                                              
                                              return match.Result(part);
                                          },
                                          RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    }

                    // save aspx file
                    File.WriteAllText(item, aspxContent);
                }

                return true;
            }
            finally
            {
                // Unloading the domain discards every assembly loaded into it during this run.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// 
        /// We need an isolated execution context because we cant load assemblies with the same name twice
        /// </summary>
        /// <seealso cref="System.MarshalByRefObject" />
        private class TypeResolver : MarshalByRefObject
        {
            /// <summary>
            /// The _loaded assemblies
            /// </summary>
            private readonly List<Assembly> _loadedAssemblies;

            /// <summary>
            /// Initializes a new instance of the <see cref="TypeResolver"/> class.
            /// </summary>
            public TypeResolver()
            {
                _loadedAssemblies = new List<Assembly>();
            }

            public void LoadAssemblies(string[] assembliesPaths)
            {
                // Each assembly is loaded from its bytes rather than its path, in reflection-only
                // context, so its types can be inspected but not run.
                _loadedAssemblies.AddRange(assembliesPaths.Select(o => Assembly.ReflectionOnlyLoad(File.ReadAllBytes(o))));
            }

            /// <summary>
            /// Tries the type of the resolve.
            /// </summary>
            /// <param name="typeName">Name of the type.</param>
            /// <param name="assemblyName">Name of the assembly.</param>
            public bool TryResolveType(string typeName, out AssemblyName assemblyName)
            {
                // GetType is called with throwOnError false and ignoreCase true, so a missing type
                // yields null and a case mismatch still resolves. The first assembly in load order
                // that defines the type wins.
                assemblyName = this._loadedAssemblies
                    .Where(o => o.GetType(typeName, false, true) != null)
                    .Select(o => o.GetName())
                    .FirstOrDefault();
                return assemblyName != null;
            }
        }
    }
}
