using Microsoft.Data.Entity.Design.Extensibility;
using System;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using System.Xml.Linq;
using VisualStudioHost;

namespace MultiFileEDMX.Example
{
    /// <summary>
    /// Does the designer's part: composes the extension through MEF and runs it on the model file
    /// named on the command line, "save PATH" or "load PATH".
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string verb = args[0];
            string path = args[1];

            var catalog = new AssemblyCatalog(Assembly.Load("ModelTransformer"));
            var container = new CompositionContainer(catalog);
            IModelTransformExtension extension = container.GetExportedValue<IModelTransformExtension>();

            XDocument document = XDocument.Load(path);
            var context = new ModelTransformExtensionContext(FileProjectItem.Create(path), document);

            if (verb == "save")
            {
                extension.OnBeforeModelSaved(context);
                document.Save(path);
            }
            else if (verb == "load")
            {
                extension.OnAfterModelLoaded(context);
                Console.WriteLine(document);
            }
        }
    }
}
