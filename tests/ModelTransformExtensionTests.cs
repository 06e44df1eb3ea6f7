/*
 * Tests the extension's save and load hooks on a copy of the sample model, placed in a fresh
 * temporary folder that the constructor creates and Dispose deletes for each test. Call reads the
 * model from disk on every use, runs one hook on it and returns the changed document without
 * saving it. A test saves explicitly only when a later hook must read the stubbed file, as the
 * designer would. Part names the sibling file that holds one section of the model.
 */
using Microsoft.Data.Entity.Design.Extensibility;
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using VisualStudioHost;
using Xunit;

namespace MultiFileEDMX.Tests
{
    /// <summary>
    /// Composes the extension through MEF, as the designer does, and runs it on a copy of the
    /// sample model in a temporary folder.
    /// </summary>
    public class ModelTransformExtensionTests : IDisposable
    {
        /// <summary>
        /// A random name gives each test instance its own folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string path;
        readonly IModelTransformExtension extension;

        public ModelTransformExtensionTests()
        {
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, "Shop.edmx");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Shop.edmx"), path);
            var container = new CompositionContainer(new AssemblyCatalog(Assembly.Load("ModelTransformer")));
            extension = container.GetExportedValue<IModelTransformExtension>();
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SaveWritesEachPartBesideTheModelAndLeavesStubs()
        {
            // Call does not save, so the part files checked below can only come from the hook
            // writing them itself.
            XDocument document = Call(extension.OnBeforeModelSaved);

            Assert.Equal(2, Count(XDocument.Load(Part("ssdl")), "EntityType"));
            Assert.Equal(2, Count(XDocument.Load(Part("csdl")), "EntityType"));
            Assert.Equal(2, Count(XDocument.Load(Part("msl")), "EntityTypeMapping"));
            Assert.Equal(2, Count(XDocument.Load(Part("Designer.diagrams")), "EntityTypeShape"));
            // Counting by local name ignores the schema namespaces.
            Assert.Equal(0, Count(document, "EntityType") + Count(document, "EntityTypeMapping"));
            Assert.All(document.Descendants().Where(e => e.Name.LocalName.StartsWith("EntityContainer")),
                container => Assert.Empty(container.Nodes()));
            // The cast fails unless the lone node left under Diagrams is a comment.
            XNode stub = Assert.Single(document.Descendants().Single(e => e.Name.LocalName == "Diagrams").Nodes());
            Assert.Contains("Shop.Designer.diagrams", ((XComment)stub).Value);
        }

        [Fact]
        public void LoadMergesThePartsBackIntoTheStubbedModel()
        {
            XDocument original = XDocument.Load(path);
            // Saving the stubbed model lets the load hook read the file as it would after a real
            // save.
            Call(extension.OnBeforeModelSaved).Save(path);

            XDocument merged = Call(extension.OnAfterModelLoaded);

            // Normalizing first keeps the stub comments and the namespaces repeated on part roots
            // from breaking the comparison.
            Assert.True(XNode.DeepEquals(Normalized(original), Normalized(merged)));
        }

        [Fact]
        public void LoadWithAPartMissingLeavesTheDocumentAsLoadedAndTheNextSaveKeepsTheParts()
        {
            Call(extension.OnBeforeModelSaved).Save(path);
            File.Delete(Part("Designer.diagrams"));

            XDocument merged = Call(extension.OnAfterModelLoaded);

            // With one part gone, merging is skipped and the stubbed document stays exactly as
            // loaded.
            Assert.True(XNode.DeepEquals(XDocument.Load(path), merged));
            Call(extension.OnBeforeModelSaved);
            // Saving a still-stubbed model must not empty the parts already on disk.
            Assert.Equal(2, Count(XDocument.Load(Part("ssdl")), "EntityType"));
        }

        XDocument Call(Action<ModelTransformExtensionContext> job)
        {
            XDocument document = XDocument.Load(path);
            job(new ModelTransformExtensionContext(FileProjectItem.Create(path), document));
            return document;
        }

        string Part(string partExtension)
        {
            // For example, "Designer.diagrams" turns Shop.edmx into Shop.Designer.diagrams.
            return Path.ChangeExtension(path, partExtension);
        }

        static int Count(XDocument document, string localName)
        {
            return document.Descendants().Count(e => e.Name.LocalName == localName);
        }

        /// <summary>
        /// Drops comments and namespace declarations, which a part file repeats on its root.
        /// </summary>
        static XDocument Normalized(XDocument document)
        {
            // Works on a copy, so the caller's document keeps its comments.
            var copy = new XDocument(document);
            copy.DescendantNodes().OfType<XComment>().Remove();
            copy.Descendants().Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            return copy;
        }
    }
}
