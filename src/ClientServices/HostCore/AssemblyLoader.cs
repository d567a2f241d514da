using System;
using System.Reflection;

namespace BelvoVik.Tac.ClientServices.HostCore
{
    /// <summary>
    /// Loads a core inside the core's own AppDomain.
    /// </summary>
    public class AssemblyLoader : MarshalByRefObject
    {
        private Assembly _assembly;

        /// <summary>
        /// Loads the assembly (and its symbols, when given) into this AppDomain.
        /// </summary>
        public void Load(byte[] assembly, byte[] symbols)
        {
            _assembly = Assembly.Load(assembly, symbols);
        }

        /// <summary>
        /// Creates the loaded assembly's class that implements the type; null when there is none.
        /// </summary>
        public object CreateObjectByInterface(Type type, bool nonPublic)
        {
            foreach (Type candidate in _assembly.GetTypes())
            {
                if (candidate.IsClass && !candidate.IsAbstract && type.IsAssignableFrom(candidate))
                {
                    return Activator.CreateInstance(candidate, nonPublic);
                }
            }

            return null;
        }
    }
}
