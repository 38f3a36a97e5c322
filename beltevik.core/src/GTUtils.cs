/*
 * Holds the meta-attribute keys and file locations shared with GT. KnowedPaths reads the settings
 * file under the common application data folder and returns the directories it declares.
 * sourceObjectFromBELTEVIKElement turns an Element tree into the SourceObject tree that the
 * strMarks Processor consumes, and also sends meta-attributes that carry the dklgt/ prefix to the
 * processor as global marks.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace beltevik.core
{
    /// <summary>
    /// Utilerías
    /// </summary>
    public class GTUtils
    {
        /// <summary>
        /// GT reads these two keys from the root; they configure the run and are never passed on as
        /// marks.
        /// </summary>
        public static string dklgt_main_template = "dklgt/main-template";
        public static string dklgt_output_file = "dklgt/output-file";
        public static string ConfigFileName = "dkleditor.dkcfg";

        /// <summary>
        /// Removed from a key to form a mark name, e.g. "dklgt/author" becomes the mark "author".
        /// </summary>
        public static string dklgt_prefix = "dklgt/";

        /// <summary>
        /// Points to the settings file beside the running executable, not the one KnowedPaths
        /// reads.
        /// </summary>
        public static string DefaultConfigFile
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), ConfigFileName);
            }
        }

        /// <summary>
        /// Una estructura de información de datos de la aplicación
        /// </summary>
        public static string BELTEVIKPath {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SampleVendor","machine","beltevik");
            } 
        }

        /// <summary>
        /// Archivo de configuración automático
        /// </summary>
        public static string CurrentConfigFile
        {
            get
            {
                return Path.Combine(BELTEVIKPath, ConfigFileName);
            }
        }

        /// <summary>
        /// Returns an empty list when the settings file is missing. Only direct children of the
        /// root are read, and only those named beltevik:setting with var exactly "path" and a value
        /// attribute; values are added as written, duplicates included.
        /// </summary>
        public static List<string> KnowedPaths()
        {
            List<string> PathList = new List<string>();
            // Lee el archivo: configuración del usuario actual 
            // este es der estructura pero sin nodos de texto :
            /*
<beltevik:settings>
    <beltevik:setting var="path" value="{dirpath}" />
    <beltevik:setting var="path" value="c:/General_Path"/>
</beltevik:settings>
             */
            if (!File.Exists(CurrentConfigFile)) return PathList;


            Document beltevik = new Document();
            beltevik.LoadFile(CurrentConfigFile);

            foreach (IChild child in beltevik.Root.Childs)
            {
                if (child is Element)
                {
                    Element element = (Element)child;
                    if (element.Name == "beltevik:setting")
                    {
                        if (element.Attributes.ContainsKey("var"))
                            if (element.Attributes["var"] == "path")
                                if (element.Attributes.ContainsKey("value")) PathList.Add(element.Attributes["value"]);
                    }
                }
            }

            return PathList;
        }

        public static induxsoft.Engines.strMarks.SourceObject sourceObjectFromBELTEVIKElement(induxsoft.Engines.strMarks.Processor proc, Element element)
        {
            induxsoft.Engines.strMarks.SourceObject node = new induxsoft.Engines.strMarks.SourceObject();
            // Attributes are copied after this, so an attribute named "@@_name" replaces the
            // element name.
            node.Properties["@@_name"] = element.Name;
            foreach (var attr in element.Attributes) node.Properties[attr.Key] = attr.Value;

            // Only element children are converted; text and CDATA children are dropped.
            foreach (var child in element.Childs)
            {
                if (child.Type == childTypes.Node)
                {
                    var newNode = sourceObjectFromBELTEVIKElement(proc,(Element)child);
                    newNode.Parent = node;
                    // Each child is stored under a new GUID, so children never collide even when
                    // they share a name.
                    node.Objects[System.Guid.NewGuid().ToString("N")] = newNode;
                }
            }



            // Every element in the tree writes into the same GlobalMarks, and children are handled
            // before their parent's marks. So if a child sets "dklgt/x" to "1" and its parent sets
            // it to "2", the mark "x" ends as "2".
            foreach (var attr in element.Meta_Attributes)
            {
                if (attr.Key == dklgt_main_template || attr.Key == GTUtils.dklgt_output_file) continue;
                // Only keys that start with the prefix are marks.
                if (!attr.Key.StartsWith(GTUtils.dklgt_prefix)) continue;
                proc.GlobalMarks[attr.Key.Substring(GTUtils.dklgt_prefix.Length)] = attr.Value;
            }
            return node;
        }
    }


}
