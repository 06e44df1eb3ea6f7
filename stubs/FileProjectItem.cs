// Stand-in for the project item that Visual Studio hands the designer for a model file on disk.
using EnvDTE;
using System;
using System.Reflection;

namespace VisualStudioHost
{
    /// <summary>
    /// Answers FileNames with the file's full path; every other member of ProjectItem throws.
    /// </summary>
    public class FileProjectItem : DispatchProxy
    {
        private string fullPath;

        public static ProjectItem Create(string path)
        {
            ProjectItem item = Create<ProjectItem, FileProjectItem>();
            ((FileProjectItem)item).fullPath = System.IO.Path.GetFullPath(path);
            return item;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (targetMethod.Name == "get_FileNames")
            {
                return fullPath;
            }
            throw new NotSupportedException(targetMethod.Name);
        }
    }
}
