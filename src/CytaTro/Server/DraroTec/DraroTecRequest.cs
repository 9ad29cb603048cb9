using System.Collections.Generic;

namespace CytaTro.Server.DraroTec
{
    /// <summary>
    /// The request that a helper serves: where it goes, with which credentials, and its parameters.
    /// Empty user name or password means the current identity is used.
    /// </summary>
    public class DraroTecRequest
    {
        /// <summary>
        /// The machine the request is for; ManagementObjectFactory.CreateScope may replace it.
        /// </summary>
        public string Destination { get; set; } = "";

        public string UserName { get; set; } = "";

        public string Password { get; set; } = "";

        /// <summary>
        /// Named parameters of the request, such as "CIM_NAMESPACES".
        /// </summary>
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();

        /// <summary>
        /// The managed plugin the request comes from, or null when none.
        /// </summary>
        public string Plugin { get; set; }
    }
}
