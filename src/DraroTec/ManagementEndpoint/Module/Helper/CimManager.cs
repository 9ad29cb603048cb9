/*
 * Opens CIM sessions from a request's destination and credentials and uses them to run WQL queries
 * and invoke methods. The invoke methods either write an integer return value into a response
 * builder or return streamed instances. Each invoke method creates its own session through
 * CreateCimSession and disposes it when done. The instance-based ones first fetch the target
 * instance by building a key-only instance from the input parameters. InvokeMethodAsync adds the
 * console operation callbacks, turns on result streaming and blocks on an AsyncOperationObserver
 * until the call ends, and failures are rethrown as plain exceptions naming the method and class.
 */
using CytaTro.Server.DraroTec;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using DraroTec.Modules.Helper.CIM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    public class CimManager
    {
        public static readonly string MANAGEMENT_NAMESPACE = "root\\cimv2";
        public static readonly string USE_CIM_BY_DEFAULT = "USE_CIM_BY_DEFAULT";
        private static string QueryDialect = "WQL";

        /// <summary>
        /// Routes the operation's messages, progress, errors and prompts to the console callbacks;
        /// the error and prompt callbacks answer Yes every time.
        /// </summary>
        internal static CimOperationOptions CreateOperationOptions()
        {
            CimOperationOptions options = new CimOperationOptions();
            options.WriteMessage = OperationCallbacks.WriteMessage;
            options.WriteProgress = OperationCallbacks.WriteProgress;
            options.WriteError = OperationCallbacks.WriteError;
            options.PromptUser = OperationCallbacks.PromptUser;
            return options;
        }

        public static CimSession CreateCimSession(DraroTecRequest requestInfo)
        {
            string machineName = requestInfo.Destination;
            // Credentials are attached only when both user name and password differ from the empty
            // string; otherwise the session is created with no explicit credential.
            if (!string.Equals(requestInfo.UserName, "") && !string.Equals(requestInfo.Password, ""))
            {
                string account = requestInfo.UserName;

                // A name with no directory part gets a prefix; GetFileName still yields the bare
                // user name, and the domain is read from the name as given, so it stays empty.
                if (string.IsNullOrWhiteSpace(Path.GetDirectoryName(account)))
                {
                    account = "http://" + account;
                }

                string userName = Path.GetFileName(account);
                string password = requestInfo.Password;
                SecureString secureString = new SecureString();

                // The password is copied one character at a time into a SecureString, the form
                // CimCredential takes.
                foreach (var c in password)
                {
                    secureString.AppendChar(c);
                }
                // For CORP\alice, Windows path rules give CORP here and alice from GetFileName
                // above; the pair goes into a Negotiate credential on WS-Management session
                // options.
                string domain = Path.GetDirectoryName(requestInfo.UserName);
                CimCredential credential = new CimCredential(PasswordAuthenticationMechanism.Negotiate, domain, userName, secureString);
                WSManSessionOptions sessionOptions = new WSManSessionOptions();
                sessionOptions.AddDestinationCredentials(credential);
                return CimSession.Create(machineName, sessionOptions);
            }
            else
            {
                return CimSession.Create(machineName);
            }
        }

        public static IEnumerable<CimInstance> QueryInstanceSync(CimSession session, string nameSpace, string filter)
        {
            return session.QueryInstances(nameSpace, QueryDialect, filter);
        }

        public static void InvokeStaticMethod(string className, string @namespace, string methodName, DraroTecRequest requestInfo, ResponseBuilder rpBuilder, CimMethodParametersCollection parameters = null)
        {
            try
            {
                using CimSession session = CreateCimSession(requestInfo);
                CimMethodResult r = session.InvokeMethod(@namespace, className, methodName, parameters);
                // The return value is converted to int through its string form, so any numeric
                // value whose text fits an int is accepted; a value too large for int throws and
                // is wrapped by the catch below.
                int result = Convert.ToInt32(r.ReturnValue.Value.ToString());
                rpBuilder.AppendData(result);
            }
            catch (Exception ex)
            {
                throw new Exception($"Methodname : {methodName}   Classname: {className} " + $" NameSpace: {ex}");
            }
        }

        public static void InvokeMethod(string className, string @namespace, string methodName, DraroTecRequest requestInfo, ResponseBuilder rpBuilder, CimMethodParametersCollection inputParameters = null, CimMethodParametersCollection outputParameters = null)
        {
            try
            {
                using CimSession cimSession = CreateCimSession(requestInfo);
                // A key-only instance of the class is built, with each input parameter added as a
                // key property, so GetInstance can fetch the existing instance those keys
                // identify.
                CimInstance processInstance = new CimInstance(className);
                if (inputParameters != null)
                {
                    foreach (var item in inputParameters)
                    {
                        processInstance.CimInstanceProperties.Add(CimProperty.Create(item.Name, item.Value, CimFlags.Key));
                    }
                }

                // The namespace is a format string whose {0}, if present, is filled with the
                // request's destination.
                CimInstance instance = cimSession.GetInstance(string.Format(@namespace, requestInfo.Destination), processInstance);
                // The collection passed as outputParameters is what is sent as the method's
                // arguments.
                CimMethodResult r = cimSession.InvokeMethod(instance, methodName, outputParameters);
                int returnValue = Convert.ToInt32(r.ReturnValue.Value.ToString());
                rpBuilder.AppendData(returnValue);
            }
            catch (Exception ex)
            {
                throw new Exception($"Methodname : {methodName}   Classname: {className} " + $" NameSpace: {ex}");
            }
        }

        public static List<CimInstance> InvokeMethodAsync(
            string className,
            string @namespace,
            string methodName,
            DraroTecRequest requestInfo,
            CimMethodParametersCollection inputParameters = null,
            CimMethodParametersCollection outputParameters = null)
        {
            try
            {
                using CimSession cimSession = CreateCimSession(requestInfo);
                CimInstance processInstance = new CimInstance(className);
                if (inputParameters != null)
                {
                    foreach (var item in inputParameters)
                    {
                        processInstance.CimInstanceProperties.Add(CimProperty.Create(item.Name, item.Value, CimFlags.Key));
                    }
                }

                string fullNamespace = string.Format(@namespace, requestInfo.Destination);
                CimInstance instance = cimSession.GetInstance(fullNamespace, processInstance);

                CimOperationOptions options = CreateOperationOptions();
                // With streaming on, partial results arrive at the observer as
                // CimMethodStreamedResult values while the method runs, which is how instances
                // reach the returned list.
                options.EnableMethodResultStreaming = true;

                IObservable<CimMethodResultBase> result = cimSession.InvokeMethodAsync(fullNamespace, instance, methodName, outputParameters, options);

                List<CimInstance> response = new List<CimInstance>();
                RequestStateEnum state = RequestStateEnum.Failed;

                using AsyncOperationObserver observer = new AsyncOperationObserver();
                // Subscribing starts delivery to the observer. GetResult then blocks with no
                // timeout until the operation completes or fails, and the subscription is disposed
                // before the observer.
                using (result.Subscribe(observer))
                {
                    observer.GetResult(out response, out state);
                }

                // A request that never reported Completed has failed.
                if (state == RequestStateEnum.Failed)
                {
                    // This exception is caught by the general catch below and wrapped a second
                    // time.
                    throw new Exception($"Request state: {state}");
                }
                return response;
            }
            catch (Microsoft.Management.Infrastructure.CimException ciEx)
            {
                // CIM failures get the native error code, error data, message ID, source and error
                // type appended to the message.
                throw new Exception($"Error while invoking method {methodName} Class: {className}  - Errors {ciEx}\r\n{ciEx.NativeErrorCode}\r\n{ciEx.ErrorData}\r\n{ciEx.MessageId}\r\n{ciEx.ErrorSource}\r\n{ciEx.ErrorType}");
            }
            catch (System.Exception ex)
            {
                throw new Exception($"Failed while invoking methodname : {methodName}   Classname: {className}  Exception: {ex}");
            }
        }

        /// <summary> This returns if server requests will use CIM instead of WMI.
        /// This setting is read from the application settings.</summary>
        public static bool UseCIMByDefault()
        {
            bool output = false;
            try
            {
                // A missing setting becomes an empty string, which Convert.ToBoolean rejects, so
                // control reaches the empty catch and the result stays false; only text that
                // parses as a boolean, such as true or False, changes it.
                output = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings[USE_CIM_BY_DEFAULT] ?? "");
            }
            catch (Exception)
            {
            }

            return output;
        }

        public class RequestGuidCreator
        {
            public static CimInstance CreateRequestGuid()
            {
                Guid guid = Guid.NewGuid();

                byte[] bytes = guid.ToByteArray();
                ulong h = 0;
                ulong l = 0;

                // The loop walks n from 7 down to 0, OR-ing bytes[n] into h and bytes[n + 8] into
                // l and shifting before every step but the first. Byte 7, taken first, is shifted
                // seven times (56 bits) into the top byte, so h reads bytes 0 to 7 and l reads
                // bytes 8 to 15 as little-endian 64-bit numbers.
                for (int n = (bytes.Length / 2) - 1; n >= 0; n--)
                {
                    if (n < 7)
                    {
                        h <<= 8;
                        l <<= 8;
                    }

                    h |= bytes[n];
                    l |= bytes[n + 8];
                }

                // The two halves are stored on a PS_Guid instance as UInt64 properties, the low
                // half added first.
                CimInstance guidInstance = new CimInstance("PS_Guid", "GUID_NAMESPACE");
                guidInstance.CimInstanceProperties.Add(CimProperty.Create(Constants.LEAST_SIGNIFICANT_BITS, l, CimType.UInt64, CimFlags.None));
                guidInstance.CimInstanceProperties.Add(CimProperty.Create(Constants.MOST_SIGNIFICANT_BITS, h, CimType.UInt64, CimFlags.None));
                return guidInstance;
            }
        }
    }
}
