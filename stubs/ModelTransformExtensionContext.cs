// Stand-in for the Entity Data Model designer's transform context, which no registry serves.
using EnvDTE;
using System.Xml.Linq;

namespace Microsoft.Data.Entity.Design.Extensibility
{
    /// <summary>
    /// The model being loaded or saved, and the project item of its file.
    /// </summary>
    public class ModelTransformExtensionContext
    {
        public ModelTransformExtensionContext(ProjectItem projectItem, XDocument currentDocument)
        {
            ProjectItem = projectItem;
            CurrentDocument = currentDocument;
        }

        public ProjectItem ProjectItem { get; }

        public XDocument CurrentDocument { get; }
    }
}
