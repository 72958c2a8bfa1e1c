// Stand-in for the platform's library Melreza.WebStore.Extensibility.Common, which no registry serves.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.Build.Evaluation;

namespace Melreza.WebStore.Extensibility.Common
{
    /// <summary>
    /// Reads a project's flavor properties, falling back to its MSBuild properties.
    /// </summary>
    public class ConfigurationPropertiesHandler
    {
        private readonly Lazy<Project> _project;
        private readonly Dictionary<string, string> _flavorProperties = new Dictionary<string, string>();

        public ConfigurationPropertiesHandler(Lazy<Project> project)
        {
            _project = project;
        }

        /// <summary>
        /// Reads each element of the FlavorProperties fragment as a property: its name to its inner text.
        /// </summary>
        public void LoadFlavorProperties(string xml)
        {
            foreach (var element in XElement.Parse("<FlavorProperties>" + xml + "</FlavorProperties>").Elements())
            {
                _flavorProperties[element.Name.LocalName] = element.Value;
            }
        }

        /// <summary>
        /// Returns the flavor property of that name, else the project's own property.
        /// </summary>
        public string PropertyValue(string name)
        {
            string value;
            return _flavorProperties.TryGetValue(name, out value) ? value : _project.Value.GetPropertyValue(name);
        }
    }
}
