// Stand-in for Windows.ApplicationModel.Resources: strings from Strings/en-US/Resources.resw in the install
// folder when it exists; "" for a key it lacks, as on the device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Windows.ApplicationModel.Resources
{
    public sealed class ResourceLoader
    {
        private static readonly Lazy<Dictionary<string, string>> strings = new Lazy<Dictionary<string, string>>(() =>
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Strings", "en-US", "Resources.resw");
            return !File.Exists(file) ? new Dictionary<string, string>()
                : XDocument.Load(file).Root.Elements("data").GroupBy(x => (string)x.Attribute("name"))
                    .ToDictionary(g => g.Key, g => (string)g.First().Element("value") ?? "");
        });

        /// <summary>"Name/Property" keys are stored as "Name.Property" in the file.</summary>
        public string GetString(string resource) =>
            strings.Value.TryGetValue(resource.Replace('/', '.'), out var value) ? value : "";
    }
}
