using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvroVik.Handlers;
using LorbeLio;

namespace EvroVik
{
    /// <summary>
    /// Creates a SerialConnectionAgent for each accepted client, over the serial handlers of the
    /// loaded assemblies.
    /// </summary>
    public class ConnectionBuilder : IConnectionBuilder
    {
        private IDictionary<KCode, ISerialHandler> m_Handlers;

        /// <summary>Creates an agent that talks over the stream.</summary>
        public IConnectionAgent Create(Stream stream, string clientId)
        {
            return new SerialConnectionAgent(stream, clientId, Handlers);
        }

        /// <summary>
        /// Every ISerialHandler that carries a SerialHandlerAttribute, in an assembly loaded by the
        /// first client, by the code the attribute names.
        /// </summary>
        private IDictionary<KCode, ISerialHandler> Handlers
        {
            get
            {
                if (m_Handlers == null)
                {
                    string thisAssembly = typeof(ISerialHandler).Assembly.GetName().Name;
                    Dictionary<KCode, ISerialHandler> handlers = new Dictionary<KCode, ISerialHandler>();
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == thisAssembly)))
                    {
                        foreach (Type type in assembly.GetTypes().Where(t => typeof(ISerialHandler).IsAssignableFrom(t) && !t.IsAbstract))
                        {
                            foreach (SerialHandlerAttribute attribute in type.GetCustomAttributes(typeof(SerialHandlerAttribute), false))
                            {
                                handlers[new KCode(attribute.Code)] = (ISerialHandler)Activator.CreateInstance(type, true);
                            }
                        }
                    }
                    m_Handlers = handlers;
                }
                return m_Handlers;
            }
        }
    }
}
