/*
 * Tests CimManager's setting lookup, session creation, synchronous query, static and instance
 * method calls and streamed asynchronous calls, plus AsyncOperationObserver, request GUID creation
 * and SharedUtils.SplitUserName. Each test seeds CimServer with instances through Hold, with
 * methods through AddMethod and with accounts through AddAccount, then calls the code under test
 * and checks the results or the exception messages. Several tests read CimServer.OpenSessions
 * before their calls and compare it afterwards, so every path, including the throwing ones, must
 * release the session it opened.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module.Helper;
using DraroTec.Modules.Helper.CIM;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using Microsoft.Management.Infrastructure.StandIn;
using Xunit;

// One test redirects the console, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraroTec.ManagementEndpoint.Tests
{
    /// <summary>
    /// CimManager's jobs against the stand-in CIM server; each test holds classes of its own there.
    /// </summary>
    public class CimManagerTests
    {
        /// <summary>
        /// Default namespace for Hold and for every call here except the InvokeMethodAsync test,
        /// which passes a format string instead.
        /// </summary>
        private static readonly string Namespace = CimManager.MANAGEMENT_NAMESPACE;

        [Fact]
        public void UseCIMByDefaultFollowsTheAppSetting()
        {
            // Removing the key and then calling RefreshSection makes the next read see the file on
            // disk instead of cached appSettings. With the key absent, UseCIMByDefault must return
            // false.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(CimManager.USE_CIM_BY_DEFAULT);
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            Assert.False(CimManager.UseCIMByDefault());

            // The key was removed above, so Add creates a new entry. The test leaves "true" saved
            // in the config file.
            config.AppSettings.Settings.Add(CimManager.USE_CIM_BY_DEFAULT, "true");
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            Assert.True(CimManager.UseCIMByDefault());
        }

        [Fact]
        public void QueryInstanceSyncReturnsTheInstancesThatTheWherePicks()
        {
            // E holds lowercase "ntfs" and F is NTFS in another class. Expecting C and E, in that
            // order, means the WHERE match ignores case and only instances of the queried class
            // are considered.
            Hold("T_QueryDisk", "C", "NTFS");
            Hold("T_QueryDisk", "D", "FAT32");
            Hold("T_QueryDisk", "E", "ntfs");
            Hold("T_QueryVolume", "F", "NTFS");
            // With no UserName, the session runs as the current identity.
            CimSession session = CimManager.CreateCimSession(new DraroTecRequest { Destination = "host1" });

            IEnumerable<CimInstance> found = CimManager.QueryInstanceSync(session, Namespace, "SELECT * FROM T_QueryDisk WHERE Data = 'NTFS'");

            Assert.Equal(new[] { "C", "E" }, found.Select(i => i.CimInstanceProperties["Name"].Value));
        }

        [Fact]
        public void CreateCimSessionRunsAsTheAccountGivenOrTheCurrentIdentity()
        {
            Hold("T_Account", "A", "");
            // The account is registered under the bare name, while the request below sends
            // "DOMAIN/operator" with a forward slash and is expected to authenticate.
            CimServer.AddAccount("operator", "s3cret");
            string query = "SELECT * FROM T_Account";
            DraroTecRequest request = new DraroTecRequest { Destination = "host1", UserName = "DOMAIN/operator", Password = "s3cret" };
            Assert.Single(CimManager.QueryInstanceSync(CimManager.CreateCimSession(request), Namespace, query));

            request.Password = "wrong";
            // Both session creation and the query run inside the lambda, so the AccessDenied
            // CimException may come from either.
            CimException refused = Assert.Throws<CimException>(() => CimManager.QueryInstanceSync(CimManager.CreateCimSession(request), Namespace, query));
            Assert.Equal(NativeErrorCode.AccessDenied, refused.NativeErrorCode);

            // An empty UserName makes the session use the current identity, so the wrong password
            // still stored on the request is ignored.
            request.UserName = "";
            Assert.Single(CimManager.QueryInstanceSync(CimManager.CreateCimSession(request), Namespace, query));
        }

        [Fact]
        public void InvokeStaticMethodAppendsTheReturnValueOrNamesTheMissingMethod()
        {
            // The handler adds the two int inputs and returns a uint. With A=2 and B=3 it returns
            // 5, and the next assertion expects that value in response.Data as the int 5.
            CimServer.AddMethod("T_Calc", "Add", call => (uint)((int)call.InParameters["A"].Value + (int)call.InParameters["B"].Value));
            CimMethodParametersCollection parameters = new CimMethodParametersCollection
            {
                CimMethodParameter.Create("A", 2, CimFlags.None),
                CimMethodParameter.Create("B", 3, CimFlags.None)
            };
            ResponseBuilder response = new ResponseBuilder();
            // Recorded so the final check proves that the successful call and the throwing call
            // both closed their sessions.
            int open = CimServer.OpenSessions;

            CimManager.InvokeStaticMethod("T_Calc", Namespace, "Add", new DraroTecRequest(), response, parameters);
            Assert.Equal(new object[] { 5 }, response.Data);

            // Assert.Throws needs the exact type Exception, not a subclass. The expected text,
            // including the three spaces before Classname, must match what InvokeStaticMethod
            // builds for an unregistered method.
            Exception missing = Assert.Throws<Exception>(() => CimManager.InvokeStaticMethod("T_Calc", Namespace, "Subtract", new DraroTecRequest(), response, parameters));
            Assert.Contains("Methodname : Subtract   Classname: T_Calc", missing.Message);
            Assert.Equal(open, CimServer.OpenSessions);
        }

        [Fact]
        public void InvokeMethodRunsOnTheInstanceThatTheKeysPick()
        {
            // The two instances carry different Data values, and StopService returns the Data of
            // the instance it runs on. Getting 9 back therefore shows that the Name key "Audio"
            // picked the right instance.
            Hold("T_Service", "Spooler", 7u);
            Hold("T_Service", "Audio", 9u);
            CimServer.AddMethod("T_Service", "StopService", call => call.Instance.CimInstanceProperties["Data"].Value);
            ResponseBuilder response = new ResponseBuilder();
            int open = CimServer.OpenSessions;

            CimManager.InvokeMethod("T_Service", Namespace, "StopService", new DraroTecRequest(), response, KeyOf("Audio"));
            Assert.Equal(new object[] { 9 }, response.Data);

            // No instance is named Fax, and the error is still expected to name the method.
            Exception missing = Assert.Throws<Exception>(() => CimManager.InvokeMethod("T_Service", Namespace, "StopService", new DraroTecRequest(), response, KeyOf("Fax")));
            Assert.Contains("Methodname : StopService", missing.Message);
            Assert.Equal(open, CimServer.OpenSessions);
        }

        [Fact]
        public void InvokeMethodAsyncReturnsTheStreamedInstancesOfACompletedRequestAndThrowsOtherwise()
        {
            // Held in root\host1 because the call passes "root\{0}" with Destination "host1", so
            // the placeholder is expected to be filled with the destination.
            Hold("T_Job", "Backup", 0u, "root\\host1");
            CimServer.AddMethod("T_Job", "Run", call =>
            {
                // The message on channel 1 and the progress record are checked later in the
                // captured console text, as "Channel 1: ..." and "copying half done 50% 3s".
                call.WriteMessage(1, "backup started");
                call.WriteProgress("Backup", "copying", "half done", 50, 3);
                // Only items streamed under this name are returned, as the observer test shows.
                call.StreamItem("STREAMED_ITEM_NAME", new[] { new CimInstance("T_File") });
                call.OutParameters.Add(CimMethodParameter.Create("CimOutputInstance", Reporting(RequestStateEnum.Completed), CimFlags.None));
                return 0u;
            });
            // Run under Task.Run with a ten-second Wait, so a hang fails the assertion instead of
            // blocking the test run. Wait wraps the handler's exception in an AggregateException.
            CimServer.AddMethod("T_Job", "Crash", call => throw new InvalidOperationException("backup crashed"));
            // Silent reports no RequestState. The observer then yields Failed, which
            // InvokeMethodAsync turns into an exception.
            CimServer.AddMethod("T_Job", "Silent", call => 0u);
            DraroTecRequest request = new DraroTecRequest { Destination = "host1" };
            int open = CimServer.OpenSessions;
            // The console is captured so the message, progress and error lines can be checked. The
            // finally block restores it even when an assertion throws.
            StringWriter console = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(console);
            try
            {
                List<CimInstance> files = CimManager.InvokeMethodAsync("T_Job", "root\\{0}", "Run", request, KeyOf("Backup"));
                Assert.Equal("T_File", Assert.Single(files).CimSystemProperties.ClassName);
                Task crash = Task.Run(() => CimManager.InvokeMethodAsync("T_Job", "root\\{0}", "Crash", request, KeyOf("Backup")));
                Assert.Contains("backup crashed", Assert.Throws<AggregateException>(() => crash.Wait(TimeSpan.FromSeconds(10))).InnerException.Message);
                Exception silent = Assert.Throws<Exception>(() => CimManager.InvokeMethodAsync("T_Job", "root\\{0}", "Silent", request, KeyOf("Backup")));
                Assert.Contains("Request state: Failed", silent.Message);
            }
            finally
            {
                Console.SetOut(original);
            }

            // Checked after all three calls, two of which failed.
            Assert.Equal(open, CimServer.OpenSessions);
            Assert.Contains("Channel 1: backup started", console.ToString());
            Assert.Contains("copying half done 50% 3s", console.ToString());
            Assert.Contains("Error: backup crashed", console.ToString());
        }

        [Fact]
        public void AsyncOperationObserverCollectsStreamedInstancesAndTheLastRequestState()
        {
            CimInstance export = Hold("T_Export", "Rows", 0u);
            CimServer.AddMethod("T_Export", "Export", call =>
            {
                // Two plus one T_Row are streamed under STREAMED_ITEM_NAME and one under
                // OtherItems, so 3 rows are expected.
                call.StreamItem("STREAMED_ITEM_NAME", new[] { new CimInstance("T_Row"), new CimInstance("T_Row") });
                call.StreamItem("OtherItems", new[] { new CimInstance("T_Row") });
                call.StreamItem("STREAMED_ITEM_NAME", new[] { new CimInstance("T_Row") });
                // Failed is reported through CimOutputInstance and then Completed through
                // CimOutputInstances. Completed is the expected result.
                call.OutParameters.Add(CimMethodParameter.Create("CimOutputInstance", Reporting(RequestStateEnum.Failed), CimFlags.None));
                call.OutParameters.Add(CimMethodParameter.Create("CimOutputInstances", new[] { Reporting(RequestStateEnum.Completed) }, CimFlags.None));
                return 0u;
            });
            CimServer.AddMethod("T_Export", "Silent", call => 0u);
            // The session and the call bypass CimManager, so only the observer is under test.
            // Streaming is enabled so that the items arrive as separate streamed results.
            CimSession session = CimSession.Create("host1");
            CimOperationOptions options = new CimOperationOptions { EnableMethodResultStreaming = true };

            (List<CimInstance> rows, RequestStateEnum state) = Observe(session.InvokeMethodAsync(Namespace, export, "Export", null, options));
            Assert.Equal(3, rows.Count);
            Assert.Equal(RequestStateEnum.Completed, state);

            (rows, state) = Observe(session.InvokeMethodAsync(Namespace, export, "Silent", null, options));
            // With nothing streamed and no state reported, the observer gives an empty list and
            // Failed.
            Assert.Empty(rows);
            Assert.Equal(RequestStateEnum.Failed, state);
        }

        [Fact]
        public void CreateRequestGuidSplitsANewGuidIntoTwoUInt64Halves()
        {
            CimInstance first = CimManager.RequestGuidCreator.CreateRequestGuid();
            CimInstance second = CimManager.RequestGuidCreator.CreateRequestGuid();

            // A PS_Guid instance carries the GUID as two UInt64 properties, which Rejoin puts back
            // together.
            Assert.Equal("PS_Guid", first.CimSystemProperties.ClassName);
            // A new GUID rejoined from the halves keeps its version 4 and its variant bits 10xx.
            Assert.Equal(4, Rejoin(first).Version);
            Assert.InRange(Rejoin(first).Variant, 8, 11);
            Assert.NotEqual(Rejoin(first), Rejoin(second));
        }

        [Fact]
        public void SplitUserNameTakesTheDomainFromEitherFormOrLeavesItToTheComputer()
        {
            // The backslash form gives the user, the domain and false, and so does user@domain. A
            // bare name or null gives an empty domain and true.
            Assert.Equal(Tuple.Create("user", "DOMAIN", false), SharedUtils.SplitUserName("DOMAIN\\user"));
            Assert.Equal(Tuple.Create("user", "domain", false), SharedUtils.SplitUserName("user@domain"));
            Assert.Equal(Tuple.Create("user", "", true), SharedUtils.SplitUserName("user"));
            Assert.Equal(Tuple.Create("", "", true), SharedUtils.SplitUserName(null));
        }

        /// <summary>
        /// Puts an instance of className into the server, keyed by Name, with one more property,
        /// in namespaceName or else in Namespace.
        /// </summary>
        private static CimInstance Hold(string className, string name, object data, string namespaceName = null)
        {
            // A null namespace falls back to Namespace.
            namespaceName = namespaceName ?? Namespace;
            CimInstance instance = new CimInstance(className, namespaceName);
            // Name is the Key property, which KeyOf's parameter of the same name selects.
            instance.CimInstanceProperties.Add(CimProperty.Create("Name", name, CimFlags.Key));
            instance.CimInstanceProperties.Add(CimProperty.Create("Data", data, CimFlags.None));
            CimServer.AddInstance(namespaceName, instance);
            return instance;
        }

        private static CimMethodParametersCollection KeyOf(string name)
        {
            // The collection holds only the Name key that InvokeMethod and InvokeMethodAsync use
            // to find the target instance.
            return new CimMethodParametersCollection { CimMethodParameter.Create("Name", name, CimFlags.None) };
        }

        private static CimInstance Reporting(RequestStateEnum state)
        {
            CimInstance output = new CimInstance("T_RequestOutput");
            // The state is stored as an explicit UInt16, the type used for the RequestState the
            // observer reads back.
            output.CimInstanceProperties.Add(CimProperty.Create("RequestState", (ushort)state, CimType.UInt16, CimFlags.None));
            return output;
        }

        private static (List<CimInstance>, RequestStateEnum) Observe(IObservable<CimMethodResultBase> operation)
        {
            // In the nested using blocks the subscription is disposed first and the observer last.
            // GetResult hands back the collected rows and the state.
            using (AsyncOperationObserver observer = new AsyncOperationObserver())
            using (operation.Subscribe(observer))
            {
                observer.GetResult(out List<CimInstance> rows, out RequestStateEnum state);
                return (rows, state);
            }
        }

        private static Guid Rejoin(CimInstance guid)
        {
            // The two halves are laid out back to back: the 8 bytes of high and then the 8 bytes
            // of low, in BitConverter's byte order, make the 16 bytes that the Guid constructor
            // reads.
            ulong high = (ulong)guid.CimInstanceProperties[Constants.MOST_SIGNIFICANT_BITS].Value;
            ulong low = (ulong)guid.CimInstanceProperties[Constants.LEAST_SIGNIFICANT_BITS].Value;
            return new Guid(BitConverter.GetBytes(high).Concat(BitConverter.GetBytes(low)).ToArray());
        }
    }
}
