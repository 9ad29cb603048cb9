/*
 * Fills the in-process CIM server with three Demo_Service instances, three methods and one
 * account, then calls the CimManager helpers against it with a request carrying that account,
 * printing each result. The server must be filled before any helper runs. The services list and
 * the instances the server holds are the same objects, so a method that changes one is seen by
 * later steps. Steps run in order through Run, so one helper that throws does not stop the ones
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module.Helper;
using DraroTec.Modules.Helper.CIM;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.StandIn;

namespace DraroTec.ManagementEndpoint.Example
{
    /// <summary>
    /// Plays the CIM server on the stand-in in stubs/, then uses the CIM helpers as a module would.
    /// The first argument, when given, is the WQL query to run.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            string ns = CimManager.MANAGEMENT_NAMESPACE;
            List<CimInstance> services = new List<CimInstance>();
            // Each pair is Name then State; Name is flagged Key, so it is the property that
            // identifies an instance.
            foreach (string[] service in new[] { new[] { "Spooler", "Running" }, new[] { "Audio", "Stopped" }, new[] { "Themes", "Running" } })
            {
                CimInstance instance = new CimInstance("Demo_Service", ns);
                instance.CimInstanceProperties.Add(CimProperty.Create("Name", service[0], CimFlags.Key));
                instance.CimInstanceProperties.Add(CimProperty.Create("State", service[1], CimFlags.None));
                CimServer.AddInstance(ns, instance);
                services.Add(instance);
            }
            // Counts with a case-sensitive == over the shared list: with the initial data, Spooler
            // and Themes give 2. The uint cast makes the return value a UInt32.
            CimServer.AddMethod("Demo_Service", "CountRunning", call => (uint)services.Count(s => (string)s.CimInstanceProperties["State"].Value == "Running"));
            CimServer.AddMethod("Demo_Service", "StopService", call =>
            {
                // Uses call.Instance, which is null for a static call, so this method works only
                // when invoked on an instance.
                call.Instance.CimInstanceProperties["State"].Value = "Stopped";
                return 0u;
            });
            CimServer.AddMethod("Demo_Service", "Backup", call =>
            {
                // Message and progress reach the caller only if it set those callbacks; otherwise
                // they are dropped.
                call.WriteMessage(0, "Backing up " + call.Instance.CimInstanceProperties["Name"].Value);
                call.WriteProgress("Backup", "Copying", "half done", 50, 2);
                // The whole array goes as one streamed item, and only when the caller enabled
                // result streaming.
                call.StreamItem("STREAMED_ITEM_NAME", services.ToArray());
                CimInstance output = new CimInstance("Demo_RequestOutput");
                // The type is given explicitly as UInt16 so that the boxed ushort unboxes straight
                // to RequestStateEnum.
                output.CimInstanceProperties.Add(CimProperty.Create("RequestState", (ushort)RequestStateEnum.Completed, CimType.UInt16, CimFlags.None));
                call.OutParameters.Add(CimMethodParameter.Create("CimOutputInstance", output, CimFlags.None));
                return 0u;
            });
            CimServer.AddAccount("operator", "Passw0rd");

            DraroTecRequest request = new DraroTecRequest { Destination = "server01", UserName = "DEMO/operator", Password = "Passw0rd" };
            // The default query fits the only WQL form the server evaluates, and its value
            // comparison ignores case. Run first, it returns Spooler and Themes.
            string query = args.Length > 0 ? args[0] : "SELECT * FROM Demo_Service WHERE State = 'Running'";
            Run("QueryInstanceSync: " + query, () =>
            {
                CimSession session = CimManager.CreateCimSession(request);
                foreach (CimInstance instance in CimManager.QueryInstanceSync(session, ns, query))
                {
                    Console.WriteLine("  {0}: {1}", instance.CimInstanceProperties["Name"].Value, instance.CimInstanceProperties["State"].Value);
                }
            });
            Run("InvokeStaticMethod CountRunning", () =>
            {
                ResponseBuilder response = new ResponseBuilder();
                CimManager.InvokeStaticMethod("Demo_Service", ns, "CountRunning", request, response);
                // Data[0] is the first value the helper appended. If nothing was appended, the
                // index throws and Run prints the failure.
                Console.WriteLine("  returned {0}", response.Data[0]);
            });
            // Shared by the two instance-method steps that follow.
            CimMethodParametersCollection spooler = new CimMethodParametersCollection { CimMethodParameter.Create("Name", "Spooler", CimFlags.None) };
            Run("InvokeMethod StopService on Spooler", () =>
            {
                ResponseBuilder response = new ResponseBuilder();
                CimManager.InvokeMethod("Demo_Service", ns, "StopService", request, response, spooler);
                // services[0] is the Spooler object the server holds, so it shows Stopped only if
                // the method ran on that held instance.
                Console.WriteLine("  returned {0}; Spooler is now {1}", response.Data[0], services[0].CimInstanceProperties["State"].Value);
            });
            Run("InvokeMethodAsync Backup on Spooler", () =>
            {
                List<CimInstance> streamed = CimManager.InvokeMethodAsync("Demo_Service", ns, "Backup", request, spooler);
                Console.WriteLine("  streamed {0} instances", streamed.Count);
            });
            Run("RequestGuidCreator.CreateRequestGuid", () =>
            {
                CimInstance guid = CimManager.RequestGuidCreator.CreateRequestGuid();
                Console.WriteLine("  {0} = {1}", Constants.MOST_SIGNIFICANT_BITS, guid.CimInstanceProperties[Constants.MOST_SIGNIFICANT_BITS].Value);
                Console.WriteLine("  {0} = {1}", Constants.LEAST_SIGNIFICANT_BITS, guid.CimInstanceProperties[Constants.LEAST_SIGNIFICANT_BITS].Value);
            });
            Run("UseCIMByDefault", () => Console.WriteLine("  {0}", CimManager.UseCIMByDefault()));
        }

        /// <summary>
        /// Runs one step; a helper that throws has its message printed and the example goes on.
        /// </summary>
        private static void Run(string title, Action step)
        {
            Console.WriteLine(title);
            try
            {
                step();
            }
            catch (Exception ex)
            {
                // Prints only the message, so the exception's type and any CIM error code are not
                // shown.
                Console.WriteLine("  failed: {0}", ex.Message);
            }
        }
    }
}
