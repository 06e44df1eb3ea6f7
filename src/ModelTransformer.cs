/*
 * Splits an Entity Framework EDMX designer document into separate storage, conceptual, mapping and
 * diagram files when it is saved, and merges those files back when it is loaded. The exported
 * transform extension passes the open document and its first project file path to the tools class.
 * On load, the stub Schema and Mapping elements are replaced with the roots of four sibling files
 * and the diagram is appended. On save, each section is written out, the EDMX is stripped down to
 * empty container stubs, and comments are added naming the part files. Both directions derive the
 * part file names from the same EDMX path, so they must agree.
 */
using Microsoft.Data.Entity.Design.Extensibility;
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Xml.Linq;

namespace MultiFileEDMX
{
    /// <summary>
    /// The class has no fields, so a single shared MEF instance carries no state between calls.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IModelTransformExtension))]
    class ModelTransformExtension : IModelTransformExtension
    {
        void IModelTransformExtension.OnAfterModelLoaded(ModelTransformExtensionContext context)
        {
            // Every part path is derived from this path: for C:\x\Model.edmx the parts are
            // Model.ssdl, Model.csdl, Model.msl and Model.Designer.diagrams in the same folder.
            string path = context.ProjectItem.FileNames[0];

            MultiFileEDMXTools.LoadAndMergeModels(context.CurrentDocument, path);
        }

        void IModelTransformExtension.OnBeforeModelSaved(ModelTransformExtensionContext context)
        {
            string path = context.ProjectItem.FileNames[0];

            MultiFileEDMXTools.StoreSeparateModels(context.CurrentDocument, path);
        }
    }

    class MultiFileEDMXTools
    {
        /// <summary>
        /// Element lookups match the exact namespace, so a document written against other schema
        /// namespaces finds null here and the member access that follows throws.
        /// </summary>
        static readonly XNamespace edmxns = "http://schemas.microsoft.com/ado/2008/10/edmx";
        static readonly XNamespace edmns = "http://schemas.microsoft.com/ado/2008/09/edm";
        static readonly XNamespace ssdlns = "http://schemas.microsoft.com/ado/2009/02/edm/ssdl";
        static readonly XNamespace csns = "http://schemas.microsoft.com/ado/2008/09/mapping/cs";

        static readonly string StorageModelFileExtention = "ssdl";
        static readonly string ConceptualModelFileExtension = "csdl";
        static readonly string MappingModelFileExtension = "msl";
        /// <summary>
        /// Path.ChangeExtension replaces only the last extension, so this dotted value turns
        /// Model.edmx into Model.Designer.diagrams.
        /// </summary>
        static readonly string DiagramsModelFileExtension = "Designer.diagrams";

        internal static void LoadAndMergeModels(XDocument edmxDoc, string path)
        {
            try
            {
                // All four files are loaded and all lookups are done before edmxDoc is changed, so
                // a missing or unparsable file aborts the merge with the document untouched.
                XDocument ssdlDoc = XDocument.Load(Path.ChangeExtension(path, StorageModelFileExtention));
                XDocument csdlDoc = XDocument.Load(Path.ChangeExtension(path, ConceptualModelFileExtension));
                XDocument mslDoc = XDocument.Load(Path.ChangeExtension(path, MappingModelFileExtension));
                XDocument diagramDoc = XDocument.Load(Path.ChangeExtension(path, DiagramsModelFileExtension));

                XElement ssdlNode = ssdlDoc.Element(ssdlns + "Schema");
                XElement csdlNode = csdlDoc.Element(edmns + "Schema");
                XElement mslNode = mslDoc.Element(csns + "Mapping");
                XElement diagramNode = diagramDoc.Element(edmxns + "Diagram");

                XElement edmxNode = edmxDoc.Element(edmxns + "Edmx");
                XElement edmxRuntimeNode = edmxNode.Element(edmxns + "Runtime");
                XElement edmxDesignerNode = edmxNode.Element(edmxns + "Designer");

                XElement storageModelsNode = edmxRuntimeNode.Element(edmxns + "StorageModels");
                XElement conceptualModelsNode = edmxRuntimeNode.Element(edmxns + "ConceptualModels");
                XElement mappingsNode = edmxRuntimeNode.Element(edmxns + "Mappings");
                XElement diagramsNode = edmxDesignerNode.Element(edmxns + "Diagrams");

                // The loaded root already belongs to its own XDocument, so LINQ to XML inserts a
                // copy rather than moving it.
                storageModelsNode.Element(ssdlns + "Schema").ReplaceWith(ssdlNode);
                conceptualModelsNode.Element(edmns + "Schema").ReplaceWith(csdlNode);
                mappingsNode.Element(csns + "Mapping").ReplaceWith(mslNode);
                // The diagram is appended last, into a Diagrams element that a split save left
                // empty, so a Diagram child exists only if every earlier step succeeded or the
                // EDMX was never split.
                diagramsNode.Add(diagramNode);
            }
            catch (Exception)
            {
            }
        }

        internal static void StoreSeparateModels(XDocument edmxDoc, string path)
        {
            string ssdlPath = Path.ChangeExtension(path, StorageModelFileExtention);
            string csdlPath = Path.ChangeExtension(path, ConceptualModelFileExtension);
            string mslPath = Path.ChangeExtension(path, MappingModelFileExtension);
            string diagramsPath = Path.ChangeExtension(path, DiagramsModelFileExtension);

            XElement edmxNode = edmxDoc.Element(edmxns + "Edmx");
            XElement edmxRuntimeNode = edmxNode.Element(edmxns + "Runtime");
            XElement edmxDesignerNode = edmxNode.Element(edmxns + "Designer");

            XElement storageModelsNode = edmxRuntimeNode.Element(edmxns + "StorageModels");
            XElement conceptualModelsNode = edmxRuntimeNode.Element(edmxns + "ConceptualModels");
            XElement mappingsNode = edmxRuntimeNode.Element(edmxns + "Mappings");
            XElement diagramsNode = edmxDesignerNode.Element(edmxns + "Diagrams");

            // A merge that failed on load leaves the Diagrams stub without a Diagram; the part files
            // then hold the only whole model, so they are not overwritten with the stubs.
            if (diagramsNode.Element(edmxns + "Diagram") == null)
            {
                return;
            }

            // The sections are saved before they are cleared, because the clear methods below
            // mutate these same elements in place.
            storageModelsNode.Element(ssdlns + "Schema").Save(ssdlPath);
            conceptualModelsNode.Element(edmns + "Schema").Save(csdlPath);
            mappingsNode.Element(csns + "Mapping").Save(mslPath);
            diagramsNode.Element(edmxns + "Diagram").Save(diagramsPath);

            ClearStorageModelFromEDMX(storageModelsNode);
            ClearConceptualModelFromEDMX(conceptualModelsNode);
            ClearMappingsFromEDMX(mappingsNode);
            // Unlike the other clear methods, this one receives the Edmx root and looks up
            // Designer/Diagrams again itself.
            ClearDesignerDiagramsFromEDMX(edmxNode);

            // Only the file name is written, so the stub comment stays correct if the project
            // folder moves.
            storageModelsNode.AddFirst(new XComment("Stub for storage model; model is defined in " + Path.GetFileName(ssdlPath)));
            conceptualModelsNode.AddFirst(new XComment("Stub for conceptual model; model is defined in " + Path.GetFileName(csdlPath)));
            mappingsNode.AddFirst(new XComment("Stub for mappings model; mappings are defined in " + Path.GetFileName(mslPath)));
            diagramsNode.AddFirst(new XComment("Stub for diagrams model; diagrams are defined in " + Path.GetFileName(diagramsPath)));
        }

        private static void ClearDesignerDiagramsFromEDMX(XElement edmxNode)
        {
            XElement edmxDesignerNode = edmxNode.Element(edmxns + "Designer");
            XElement designerDiagramsNode = edmxDesignerNode.Element(edmxns + "Diagrams");

            // This leaves Diagrams with no children, which is the state LoadAndMergeModels appends
            // to and the Diagram check in StoreSeparateModels tests.
            designerDiagramsNode.RemoveNodes();
        }
        private static void ClearStorageModelFromEDMX(XElement storageModelsNode)
        {
            // Both Schema and EntityContainer must exist, or the calls below throw a
            // NullReferenceException.
            XElement ssdlElement = storageModelsNode.Element(ssdlns + "Schema");
            XElement containerElement = ssdlElement.Element(ssdlns + "EntityContainer");

            containerElement.RemoveNodes();
            // RemoveNodes removes child nodes only, so the container keeps its Name and other
            // attributes while losing its sets, and is then detached and re-added as the schema's
            // only child.
            ssdlElement.RemoveNodes();

            ssdlElement.Add(containerElement);
            // Clearing the whole StorageModels element also drops the stub comment left by an
            // earlier save, so repeated saves do not stack comments.
            storageModelsNode.RemoveNodes();
            storageModelsNode.Add(ssdlElement);
        }
        private static void ClearConceptualModelFromEDMX(XElement conceptualModelsNode)
        {
            XElement csdlElement = conceptualModelsNode.Element(edmns + "Schema");
            XElement containerElement = csdlElement.Element(edmns + "EntityContainer");

            // This follows the storage pattern: the EntityContainer keeps its attributes but loses
            // its sets, then becomes the Schema's only child.
            containerElement.RemoveNodes();
            csdlElement.RemoveNodes();

            csdlElement.Add(containerElement);
            conceptualModelsNode.RemoveNodes();
            conceptualModelsNode.Add(csdlElement);
        }
        private static void ClearMappingsFromEDMX(XElement mappingsNode)
        {
            XElement mslElement = mappingsNode.Element(csns + "Mapping");
            XElement containerElement = mslElement.Element(csns + "EntityContainerMapping");

            // Only the EntityContainerMapping survives, still carrying its attributes, as the sole
            // child of Mapping.
            containerElement.RemoveNodes();
            mslElement.RemoveNodes();

            mslElement.Add(containerElement);
            mappingsNode.RemoveNodes();
            mappingsNode.Add(mslElement);
        }
    }
}
