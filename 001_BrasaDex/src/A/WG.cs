using System;
using System.Reflection;
using System.IO;
using A;

namespace A
{
    internal class WG
    {
        private static readonly Assembly mNew;
        /// <summary>
        /// The handlers must be registered before Assembly.Load. Otherwise the load below fails,
        /// because only AssemblyResolve can supply the "&amp;"-suffixed name.
        /// </summary>
        static WG()
        {
            AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(ResourceResolveHandler);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolve);
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            string resourceName = GetInternalAssemblyName(currentAssembly);
            mNew = Assembly.Load(resourceName);
        }

        /// <summary>
        /// This is empty on purpose. Calling it runs the static constructor first, which installs
        /// the resolvers.
        /// </summary>
        internal static void Approve() { }

        private static Assembly AssemblyResolve(object asender, ResolveEventArgs e)
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            string resourceName = WG.GetInternalAssemblyName(currentAssembly);

            // This is a prefix match, so a request for the full display name ("Foo&, Version=...")
            // also matches.
            if (e.Name.StartsWith(resourceName))
            {
                Stream stream2 = currentAssembly.GetManifestResourceStream(resourceName);
                byte[] buffer = UG.GetRawBytes(0x61L, stream2);
                return Assembly.Load(buffer);
            }
            // Returning null lets other handlers or normal probing try to resolve the assembly.
            return null;
        }

        private static string GetInternalAssemblyName(Assembly this_Asm)
        {
            string fullName = this_Asm.FullName;
            int num = fullName.IndexOf(',');
            if (num >= 0)
            {
                fullName = fullName.Substring(0, num);
            }
            return (fullName + '&');
        }

        /// <summary>
        /// This answers a resource lookup with the embedded assembly, but only if that assembly
        /// holds a resource with exactly the requested name.
        /// </summary>
        private static Assembly ResourceResolveHandler(object asender, ResolveEventArgs e)
        {
            if (mNew == null)
                return mNew;

            foreach (var item in mNew.GetManifestResourceNames())
            {
                if (item == e.Name)
                {
                    return mNew;
                }
            }
            return null;
        }
    }
}
