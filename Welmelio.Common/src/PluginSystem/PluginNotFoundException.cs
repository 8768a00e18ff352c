/*
 * Exception that can carry the Guid of a plugin; the Guid is Guid.Empty unless a constructor
 * taking a Guid was used.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.Remoting;
using System.Windows.Forms;




namespace Welmelio.Common.PluginSystem
{
    public class PluginNotFoundException : Exception
    {
        /// <summary>
        /// Only the two Guid-taking constructors set a real value; the others assign Guid.Empty.
        /// </summary>
        private Guid pluginGuid;


        public PluginNotFoundException()
        {
            pluginGuid = Guid.Empty;
        }


        public PluginNotFoundException(string message) : base(message)
        {
            pluginGuid = Guid.Empty;
        }


        public PluginNotFoundException(string message, Guid pluginGuid) : base(message)
        {
            this.pluginGuid = pluginGuid;
        }


        public PluginNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
            pluginGuid = Guid.Empty;
        }


        public PluginNotFoundException(string message, Guid pluginGuid, Exception innerException) : base(message, innerException)
        {
            this.pluginGuid = pluginGuid;
        }


        /// <summary>
        /// Restores only base exception state from the SerializationInfo, so pluginGuid keeps its
        /// default, Guid.Empty, here.
        /// </summary>
        public PluginNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }


        /// <summary>
        /// Read-only; Guid.Empty means no plugin identifier was supplied.
        /// </summary>
        public Guid PluginGuid
        {
            get
            {
                return pluginGuid;
            }
        }
    }
}
