using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// Resolves assemblies that the application does not ship from the folder that holds the
    /// agent's own assembly.
    /// </summary>
    public static class SharedAssemblyResolver
    {
        public static Assembly LoadAssemblyFromSharedLocation(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            string sharedFolder = Path.GetDirectoryName(typeof(SharedAssemblyResolver).Assembly.Location);
            string assemblyPath = Path.Combine(sharedFolder, assemblyName.Name + ".dll");
            if (!File.Exists(assemblyPath))
                return null;
            return context.LoadFromAssemblyPath(assemblyPath);
        }
    }
}
