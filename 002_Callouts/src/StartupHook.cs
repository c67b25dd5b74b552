using System.Reflection;
using System.Runtime.Loader;
using ILRewriteProfilerHelper;

internal class StartupHook
{
        /*The runtime will look for a public method named Initialize to call.  In this way, we can bootstrap the startup hook in a loaded assembly, and load our dependency only when needed.  */
    public static void Initialize()
    {   
        Assembly currentAssembly = Assembly.GetExecutingAssembly();
        Assembly sysPrivCoreLib = typeof(string).Assembly;
        // The handler runs only after default probing fails to find an assembly, so assemblies the
        // application ships itself still win.
        AssemblyLoadContext.Default.Resolving += SharedAssemblyResolver.LoadAssemblyFromSharedLocation;
    }
}
