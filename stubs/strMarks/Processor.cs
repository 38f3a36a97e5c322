// Stand-in for the maker's template processor (namespace induxsoft.Engines.strMarks), which cannot
// be had: only the members that the core calls, written from its callers (see README.md).
// Rendering is handed to Scriban, so templates are written in Scriban's syntax.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Scriban;
using Scriban.Runtime;

namespace induxsoft.Engines.strMarks
{
    /// <summary>
    /// One element of the source: its properties and its child objects.
    /// </summary>
    public class SourceObject
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();
        private readonly Dictionary<string, SourceObject> _objects = new Dictionary<string, SourceObject>();

        public Dictionary<string, string> Properties { get { return _properties; } }
        public Dictionary<string, SourceObject> Objects { get { return _objects; } }
        public SourceObject Parent { get; set; }
    }

    /// <summary>
    /// Renders a template file over a source object and global marks.
    /// </summary>
    public class Processor
    {
        private readonly Dictionary<string, string> _globalMarks = new Dictionary<string, string>();

        public string TemplatePath { get; set; }

        public Dictionary<string, string> GlobalMarks { get { return _globalMarks; } }

        /// <summary>
        /// The template sees <c>marks</c> and <c>source</c> (<c>properties</c>, <c>objects</c> in
        /// document order, <c>parent</c>); the text goes to outputFile in the given encoding.
        /// </summary>
        public void Build(SourceObject source, string templateFile, string outputFile, Encoding encoding)
        {
            Template template = Template.Parse(File.ReadAllText(templateFile), templateFile);
            if (template.HasErrors)
                throw new Exception(string.Join(Environment.NewLine, template.Messages.Select(m => m.ToString())));

            ScriptObject marks = new ScriptObject();
            foreach (var mark in GlobalMarks) marks[mark.Key] = mark.Value;
            ScriptObject globals = new ScriptObject();
            globals["marks"] = marks;
            globals["source"] = ToScript(source, null);

            TemplateContext context = new TemplateContext();
            context.PushGlobal(globals);
            File.WriteAllText(outputFile, template.Render(context), encoding);
        }

        private static ScriptObject ToScript(SourceObject node, ScriptObject parent)
        {
            ScriptObject result = new ScriptObject();
            ScriptObject properties = new ScriptObject();
            foreach (var property in node.Properties) properties[property.Key] = property.Value;
            ScriptArray objects = new ScriptArray();
            result["properties"] = properties;
            result["objects"] = objects;
            result["parent"] = parent;
            foreach (SourceObject child in node.Objects.Values) objects.Add(ToScript(child, result));
            return result;
        }
    }
}
