using CytaTro.Server.DraroTec;
using System.Management;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    /// <summary>
    /// A System.Management searcher made for one request by ManagementObjectFactory.CreateSearcher.
    /// </summary>
    public class ManagementObjectSearcher : System.Management.ManagementObjectSearcher
    {
        public ManagementObjectSearcher(DraroTecRequest request, string @namespace, ManagementScope scope, ObjectQuery query)
            : base(scope, query)
        {
        }
    }
}
