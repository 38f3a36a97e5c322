using System;
using System.IO;
using System.Text;
using beltevik.core;

namespace beltevik.example
{
    /// <summary>
    /// Loads a markup file (default: sample.bvk beside the program), prints its XML, runs it and
    /// prints the result, then prints the document written back as markup.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample.bvk");
            try
            {
                Document doc = new Document();
                doc.LoadFile(file, Encoding.UTF8);
                Console.WriteLine("== XML");
                Console.WriteLine(doc.GetXml());
                Console.WriteLine("== Result of Perform");
                Console.WriteLine(doc.Perform().GetXml());
                Console.WriteLine("== Written back as markup");
                Console.WriteLine(new Writer().Code(doc));
                return 0;
            }
            catch (BELTEVIKException ex)
            {
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
        }
    }
}
