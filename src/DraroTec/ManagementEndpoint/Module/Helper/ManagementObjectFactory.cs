/*
 * Builds System.Management scopes, searchers and objects for a request, choosing between a WMI
 * connection that carries credentials and a CIM path. CreateScope makes that choice from an
 * optional CIM_NAMESPACES list in the request parameters. It then rewrites the request's
 * destination and formats the namespace with it. For plugin requests on the CIM path, it first
 * checks the credentials with an interactive logon. CreateSearcher and CreateObject both start
 * from CreateScope. Authentication options come from application settings, and the machine's
 * domain is looked up once and reused.
 */
using CytaTro.Server.DraroTec;
using DraroTec.Modules.Helper.CIM;
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    public class ManagementObjectFactory
    {
        private static string packetPrivacySetting = "PacketPrivacy";
        private static string impersonateSetting = "Impersonate";
        private static string enablePrivilegesSetting = "EnablePrivileges";

        /// <summary>
        /// ExecutionAndPublication runs the lookup at most once across threads. A failed lookup
        /// yields null, and that null is cached too, so the lookup is not retried.
        /// </summary>
        private static readonly Lazy<string> computerDomain = new Lazy<string>(() => RetrieveComputerDomain(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        public static System.Management.ManagementObjectSearcher CreateSearcher(DraroTecRequest request, string wql, string @namespace)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new PlatformNotSupportedException();

            System.Management.ManagementScope scope = CreateScope(request, @namespace);
            System.Management.ObjectQuery query = new System.Management.ObjectQuery(wql);
            return new ManagementObjectSearcher(request, @namespace, scope, query);
        }

        public static System.Management.ManagementObject CreateObject(DraroTecRequest request, string wqlFilterPath, string @namespace)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new PlatformNotSupportedException();

            System.Management.ManagementScope scope = CreateScope(request, @namespace);
            // Connecting here makes connection failures surface from this call rather than when
            // the object is first used.
            scope.Connect();
            System.Management.ManagementPath objPath = new System.Management.ManagementPath(wqlFilterPath);
            return new System.Management.ManagementObject(scope, objPath, new System.Management.ObjectGetOptions());
        }
        
        public static ManagementScope CreateScope(DraroTecRequest request, string @namespace)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new PlatformNotSupportedException();

            bool isCim = false;
            string cimNamespacesString = "";
            List<string> cimNamespaces = new List<string>();
            if (request.Parameters.ContainsKey("CIM_NAMESPACES"))
            {
                cimNamespacesString = request.Parameters["CIM_NAMESPACES"] as string ?? "";
            }
            if (!string.IsNullOrWhiteSpace(cimNamespacesString))
            {
                // Text before the first '<' is cut off so deserialization starts there; a string
                // that begins with '<' (index 0) or has none (-1) is left unchanged.
                int cimNamespacesStringStart = cimNamespacesString.IndexOf('<');
                if (cimNamespacesStringStart > 0)
                {
                    cimNamespacesString = cimNamespacesString.Substring(cimNamespacesStringStart, cimNamespacesString.Length - cimNamespacesStringStart);
                }
                cimNamespaces = SharedUtils.Deserialize<List<string>>(cimNamespacesString);
            }
            // With no CIM_NAMESPACES value the list stays empty, so isCim is false.
            isCim = cimNamespaces.Contains(request.Destination);
            // The request object itself is changed: on the CIM path its Destination becomes the
            // text True, which the namespace format below and any later user of this request will
            // see.
            request.Destination = isCim ? "True" : request.Destination;

            string fullNameSpace = string.Format(@namespace, request.Destination);

            var account = SharedUtils.SplitUserName(request.UserName);
            string userName = account.Item1;
            string domain = account.Item2;
            bool useComputerDomain = account.Item3;

            // Only plugin requests on the CIM path have their credentials checked, through a logon
            // whose token is closed at once; a failed logon stops the scope from being built.
            if (request.Plugin != null && isCim)
            {
                LogonValidator validator = new LogonValidator();
                bool success = validator.TryLogon(userName, domain, request.Password);
                if (!success)
                {
                    throw new Exception(string.Format("Unable to apply necessary credentials {0} to execute {1}", request.UserName, "managed plugin"));
                }
            }

            ManagementScope scope = new ManagementScope(fullNameSpace);
            // Credentials go onto the scope only off the CIM path and only when both user name and
            // password are non-empty; the connection timeout is 20 seconds.
            if (!string.Equals(request.UserName, string.Empty) && !string.Equals(request.Password, string.Empty) && !isCim)
            {
                scope.Options.Username = userName;
                scope.Options.Password = request.Password;
                scope.Options.Timeout = new TimeSpan(0, 0, 20);
                scope.Options.EnablePrivileges = IsOptionEnabled(enablePrivilegesSetting);
                if (IsOptionEnabled(packetPrivacySetting))
                {
                    scope.Options.Authentication = AuthenticationLevel.PacketPrivacy;
                }
                if (IsOptionEnabled(impersonateSetting))
                {
                    scope.Options.Impersonation = ImpersonationLevel.Impersonate;
                }

                if (useComputerDomain && computerDomain.Value != null)
                {
                    // Authority takes the form "ntlmdomain:DOMAIN"; if the lookup failed, none is set.
                    scope.Options.Authority = "ntlmdomain:" + computerDomain.Value;
                }
                else if (!string.IsNullOrWhiteSpace(domain))
                {
                    // Without the computer-domain case, an explicit domain from the split user
                    // name becomes the authority; when neither applies, Authority is left unset.
                    scope.Options.Authority = "ntlmdomain:" + domain;
                }
            }
            return scope;
        }

        private static string RetrieveComputerDomain()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new PlatformNotSupportedException();

            try
            {
                return Domain.GetComputerDomain().Name;
            }
            catch
            {
                return null;
            }
        }
        
        private static bool IsOptionEnabled(string setting)
        {
            bool enabled;
            // A missing or unparseable setting returns true, so privileges, packet privacy and
            // impersonation are each on unless the application settings hold a parseable false.
            if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings[setting], out enabled))
            {
                return enabled;
            }
            return true;
        }
    }
}
