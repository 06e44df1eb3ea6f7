// Stand-in for the Entity Data Model designer's extensibility interface, which no registry serves.
namespace Microsoft.Data.Entity.Design.Extensibility
{
    /// <summary>
    /// Called by the designer after it loads a model and before it saves one.
    /// </summary>
    public interface IModelTransformExtension
    {
        void OnAfterModelLoaded(ModelTransformExtensionContext context);

        void OnBeforeModelSaved(ModelTransformExtensionContext context);
    }
}
