// Stand-in for MMI and the CIM server: the server itself, one for the process, in memory. Not
// part of MMI: whoever plays the server (the tests, the example) fills it through this API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Management.Infrastructure.Options;

namespace Microsoft.Management.Infrastructure.StandIn
{
    /// <summary>
    /// A method that the server runs; it returns the method's return value.
    /// </summary>
    public delegate object CimServerMethod(CimMethodCall call);

    /// <summary>
    /// Holds instances by namespace and class, methods by class and method name, and accounts.
    /// Names are compared without regard to case, as CIM and Windows compare them.
    /// </summary>
    public static class CimServer
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, List<CimInstance>> instances = new Dictionary<string, List<CimInstance>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, CimServerMethod> methods = new Dictionary<string, CimServerMethod>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static int openSessions;

        /// <summary>
        /// The sessions created and not yet disposed.
        /// </summary>
        public static int OpenSessions
        {
            get { return openSessions; }
        }

        public static void AddInstance(string namespaceName, CimInstance instance)
        {
            lock (sync)
            {
                if (!instances.TryGetValue(namespaceName, out List<CimInstance> held))
                {
                    held = new List<CimInstance>();
                    instances.Add(namespaceName, held);
                }
                held.Add(instance);
            }
        }

        public static void AddMethod(string className, string methodName, CimServerMethod method)
        {
            lock (sync)
            {
                methods[className + "." + methodName] = method;
            }
        }

        public static void AddAccount(string userName, string password)
        {
            lock (sync)
            {
                accounts[userName] = password;
            }
        }

        internal static void CountSessions(int change)
        {
            Interlocked.Add(ref openSessions, change);
        }

        internal static bool HoldsAccount(string userName, string password)
        {
            lock (sync)
            {
                return accounts.TryGetValue(userName, out string held) && held == password;
            }
        }

        internal static List<CimInstance> InstancesOf(string namespaceName, string className)
        {
            lock (sync)
            {
                if (!instances.TryGetValue(namespaceName, out List<CimInstance> held))
                {
                    throw new CimException(NativeErrorCode.InvalidNamespace, "Invalid namespace: " + namespaceName);
                }
                return held.Where(i => string.Equals(i.CimSystemProperties.ClassName, className, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        /// <summary>
        /// Runs a held method, on instance or, when instance is null, as a static method.
        /// </summary>
        internal static CimMethodResult Run(CimInstance instance, string className, string methodName, CimMethodParametersCollection parameters, CimOperationOptions options, Action<string, object> stream)
        {
            CimServerMethod method;
            lock (sync)
            {
                if (!methods.TryGetValue(className + "." + methodName, out method))
                {
                    throw new CimException(NativeErrorCode.MethodNotFound, "Method not found: " + className + "." + methodName);
                }
            }

            CimMethodCall call = new CimMethodCall(instance, parameters, options, stream);
            object returnValue = method(call);
            return new CimMethodResult(returnValue, call.OutParameters);
        }
    }

    /// <summary>
    /// One call of a held method: what it runs on and with, where its out parameters go, and
    /// what it can write back to the caller while it runs.
    /// </summary>
    public class CimMethodCall
    {
        private readonly CimOperationOptions options;
        private readonly Action<string, object> stream;

        internal CimMethodCall(CimInstance instance, CimMethodParametersCollection inParameters, CimOperationOptions options, Action<string, object> stream)
        {
            Instance = instance;
            InParameters = inParameters;
            this.options = options;
            this.stream = stream;
        }

        /// <summary>
        /// The instance the method runs on; null for a static method.
        /// </summary>
        public CimInstance Instance { get; }

        /// <summary>
        /// The parameters the caller passed; null when none.
        /// </summary>
        public CimMethodParametersCollection InParameters { get; }

        public CimMethodParametersCollection OutParameters { get; } = new CimMethodParametersCollection();

        /// <summary>
        /// Hands one item on to the caller before the method ends; dropped unless the caller
        /// enabled method result streaming.
        /// </summary>
        public void StreamItem(string parameterName, object item)
        {
            stream?.Invoke(parameterName, item);
        }

        public void WriteMessage(uint channel, string message)
        {
            options?.WriteMessage?.Invoke(channel, message);
        }

        public void WriteProgress(string activity, string currentOperation, string statusDescription, uint percentageCompleted, uint secondsRemaining)
        {
            options?.WriteProgress?.Invoke(activity, currentOperation, statusDescription, percentageCompleted, secondsRemaining);
        }

        /// <summary>
        /// The caller's answer; None when it set no callback.
        /// </summary>
        public CimResponseType WriteError(CimInstance error)
        {
            return options?.WriteError?.Invoke(error) ?? CimResponseType.None;
        }

        public CimResponseType PromptUser(string message, CimPromptType promptType)
        {
            return options?.PromptUser?.Invoke(message, promptType) ?? CimResponseType.None;
        }
    }
}
