/*
 * Turns a source file into generated text with a template. Do adds search directories to the
 * static Document.Paths: the source file's directory, the executable's directory and the paths
 * from the settings file. It then loads the source and finds the template named by the root's
 * dklgt/main-template meta-attribute or by the template argument. It converts the root into a
 * SourceObject tree through GTUtils, runs the strMarks Processor into an output file or a
 * temporary file, and reads the result into Code. Play needs Code from an earlier Do, because it
 * parses that text again.
 */
using System;
using System.Linq;
using System.Text;
using induxsoft.Engines.strMarks;
using System.IO;

namespace beltevik.core
{
    public class GT
    {

        public string Log
        {
            get
            {
                return log.ToString();
            }
        }

        public string Code
        {
            get
            {
                return code;
            }
        }

        

        public void Do(string srcFile)
        {
            Do(srcFile, "");
        }

        /// <summary>
        /// A non-empty template argument is written over the root's main-template meta-attribute;
        /// an empty or blank one means the meta-attribute must already be there.
        /// </summary>
        public void Do(string srcFile, string template)
        {
            // Both are reset first, so a call that throws leaves Code empty and no result from an
            // earlier call remains.
            this.code = "";
            log.Clear();

            // A bare file name such as "a.dk" has an empty directory, so nothing is added for it.
            if (!String.IsNullOrWhiteSpace(Path.GetDirectoryName(srcFile)))
            {
                if (!Document.Paths.Contains(Path.GetDirectoryName(srcFile))) Document.Paths.Add(Path.GetDirectoryName(srcFile));
            }

            // Document.Paths is static, so directories added here stay in it for later calls and
            // for every Document.
            if (!Document.Paths.Contains(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName))) Document.Paths.Add(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName));

            {
                foreach (string p in GTUtils.KnowedPaths())
                {
                    if (!Document.Paths.Contains(p)) Document.Paths.Add(p);
                }
            }

            Document doc = new Document();
            doc.LoadFile(srcFile);
            if (String.IsNullOrWhiteSpace(template))
            {

                // With no template given or declared, NoRequireTemplate set to true makes the raw
                // source text the result, with no processing; otherwise the call throws.
                if (!doc.Root.Meta_Attributes.ContainsKey(GTUtils.dklgt_main_template))
                {
                    if (!NoRequireTemplate)
                        throw new Exception("No está definido el Meta-atributo del nodo raíz '" +
                            GTUtils.dklgt_main_template + "'. Use una sentencia #set \"" + GTUtils.dklgt_main_template +
                            "\" \"archivo_plantilla.ext\"");

                    code = File.ReadAllText(srcFile);
                    return;
                }

            }
            else 
                doc.Root.Meta_Attributes[GTUtils.dklgt_main_template] = template;

            Processor proc = new Processor();

            string tmplPath = "";
            // The first directory in the set's enumeration order that holds the template wins; if
            // none does, tmplPath stays empty and the check below throws.
            foreach(string s in Document.Paths)
            {
                if(File.Exists(Path.Combine(s, doc.Root.Meta_Attributes[GTUtils.dklgt_main_template])))
                {
                    tmplPath = Path.Combine(s, doc.Root.Meta_Attributes[GTUtils.dklgt_main_template]);
                    break;
                }
            }

            // The message names the template that was asked for.
            if (!File.Exists(tmplPath)) throw new Exception("No existe el archivo de plantilla '" + doc.Root.Meta_Attributes[GTUtils.dklgt_main_template] + "' correspondiente al nodo raíz.");

            proc.TemplatePath = Path.GetDirectoryName(tmplPath);
            if (!Directory.Exists(proc.TemplatePath)) throw new Exception("No existe la ubicación: " + proc.TemplatePath);

            // Without an output-file meta-attribute the processor writes to a uniquely named file
            // in the temporary folder.
            string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
            if (doc.Root.Meta_Attributes.ContainsKey(GTUtils.dklgt_output_file))
            {
                tempFile = doc.Root.Meta_Attributes[GTUtils.dklgt_output_file];
                // A name with no slash or backslash, such as "out.cs", is placed in the source
                // file's full directory; a name with a separator is used as given.
                if (tempFile.IndexOf('/') < 0 && tempFile.IndexOf('\\') < 0)
                    tempFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(srcFile)), tempFile);

                if (!Directory.Exists(Path.GetDirectoryName(tempFile))) Directory.CreateDirectory(Path.GetDirectoryName(tempFile));
            }

            SourceObject source = GTUtils.sourceObjectFromBELTEVIKElement(proc, doc.Root);
            proc.Build(source, tmplPath, tempFile, Encoding.UTF8);

            // Code stays empty if the processor wrote no file; a temporary file is removed once read.
            if (File.Exists(tempFile))
            {
                code = File.ReadAllText(tempFile);
                if (!doc.Root.Meta_Attributes.ContainsKey(GTUtils.dklgt_output_file)) File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Evaluates the generated code as a document and replaces Code with the XML of the result.
        /// </summary>
        public void Play()
        {
            Document doc = new Document();

            doc.Load(Code);
            this.code = doc.Perform().GetXml();
        }

        private StringBuilder log = new StringBuilder();
        private string code = "";

        /// <summary>
        /// Lets Do run on a source with no template: its text is returned unchanged.
        /// </summary>
        public bool NoRequireTemplate = false;
    }
}
