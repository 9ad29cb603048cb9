// Stand-in for MMI and the CIM server: a session, whatever its destination, reaches the one
// in-memory server of the process (StandIn.CimServer).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Management.Infrastructure.Generic;
using Microsoft.Management.Infrastructure.Options;
using Microsoft.Management.Infrastructure.StandIn;

namespace Microsoft.Management.Infrastructure
{
    public class CimSession : IDisposable
    {
        /// <summary>
        /// The WQL that the server evaluates: SELECT * FROM Class, optionally with
        /// WHERE Prop = 'value' and further AND Prop = 'value'.
        /// </summary>
        private static readonly Regex wqlQuery = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<name>\w+)\s*=\s*'(?<value>[^']*)'(\s+AND\s+(?<name>\w+)\s*=\s*'(?<value>[^']*)')*)?\s*$",
            RegexOptions.IgnoreCase);

        private readonly CimCredential credential;
        private bool disposed;

        private CimSession(string computerName, CimCredential credential)
        {
            ComputerName = computerName;
            this.credential = credential;
            CimServer.CountSessions(1);
        }

        public string ComputerName { get; }

        public static CimSession Create(string computerName)
        {
            return new CimSession(computerName, null);
        }

        /// <summary>
        /// A session whose options carry a credential runs as that account; otherwise it runs as
        /// the current identity.
        /// </summary>
        public static CimSession Create(string computerName, CimSessionOptions sessionOptions)
        {
            return new CimSession(computerName, sessionOptions.Credential);
        }

        public IEnumerable<CimInstance> QueryInstances(string namespaceName, string queryDialect, string queryExpression)
        {
            Authorize();
            if (!string.Equals(queryDialect, "WQL", StringComparison.OrdinalIgnoreCase))
            {
                throw new CimException(NativeErrorCode.QueryLanguageNotSupported, "Query language not supported: " + queryDialect);
            }

            Match query = wqlQuery.Match(queryExpression);
            if (!query.Success)
            {
                throw new CimException(NativeErrorCode.InvalidQuery, "Invalid query: " + queryExpression);
            }

            // As in WQL, string comparisons ignore case.
            CaptureCollection names = query.Groups["name"].Captures;
            CaptureCollection values = query.Groups["value"].Captures;
            return CimServer.InstancesOf(namespaceName, query.Groups["class"].Value)
                .Where(instance => Enumerable.Range(0, names.Count).All(n => string.Equals(instance.CimInstanceProperties[names[n].Value]?.Value?.ToString(), values[n].Value, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        /// <summary>
        /// The held instance of the class of instanceId whose key properties equal those of
        /// instanceId.
        /// </summary>
        public CimInstance GetInstance(string namespaceName, CimInstance instanceId)
        {
            Authorize();
            string className = instanceId.CimSystemProperties.ClassName;
            return CimServer.InstancesOf(namespaceName, className).FirstOrDefault(held => HasKeysOf(held, instanceId))
                ?? throw new CimException(NativeErrorCode.NotFound, "No instance of " + className + " has the keys given");
        }

        public CimMethodResult InvokeMethod(string namespaceName, string className, string methodName, CimMethodParametersCollection methodParameters)
        {
            Authorize();
            return CimServer.Run(null, className, methodName, methodParameters, null, null);
        }

        public CimMethodResult InvokeMethod(CimInstance instance, string methodName, CimMethodParametersCollection methodParameters)
        {
            Authorize();
            return CimServer.Run(instance, instance.CimSystemProperties.ClassName, methodName, methodParameters, null, null);
        }

        /// <summary>
        /// On Subscribe the method runs on another thread. Items that it streams reach OnNext when
        /// the options enable streaming; then come the method's result and OnCompleted.
        /// </summary>
        public CimAsyncMultipleResults<CimMethodResultBase> InvokeMethodAsync(string namespaceName, CimInstance instance, string methodName, CimMethodParametersCollection methodParameters, CimOperationOptions operationOptions)
        {
            return new CimAsyncMultipleResults<CimMethodResultBase>(next =>
            {
                Authorize();
                // As a server does, refuses a namespace that it does not hold.
                CimServer.InstancesOf(namespaceName, instance.CimSystemProperties.ClassName);
                Action<string, object> stream = null;
                if (operationOptions.EnableMethodResultStreaming)
                {
                    stream = (name, item) => next(new CimMethodStreamedResult(name, item));
                }

                next(CimServer.Run(instance, instance.CimSystemProperties.ClassName, methodName, methodParameters, operationOptions, stream));
            });
        }

        /// <summary>
        /// Closes the session; it can run no more operations.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                CimServer.CountSessions(-1);
            }
        }

        private void Authorize()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (credential != null && !CimServer.HoldsAccount(credential.UserName, credential.Password))
            {
                throw new CimException(NativeErrorCode.AccessDenied, "Access denied to " + credential.UserName + " on " + ComputerName);
            }
        }

        private static List<CimProperty> KeysOf(CimInstance instance)
        {
            return instance.CimInstanceProperties.Where(p => p.Flags.HasFlag(CimFlags.Key)).ToList();
        }

        private static bool HasKeysOf(CimInstance held, CimInstance instanceId)
        {
            List<CimProperty> keys = KeysOf(held);
            return keys.Count == KeysOf(instanceId).Count
                && keys.All(key => Equals(key.Value, instanceId.CimInstanceProperties[key.Name]?.Value));
        }
    }
}

namespace Microsoft.Management.Infrastructure.Generic
{
    /// <summary>
    /// An operation that runs when it is subscribed to and hands each of its results on.
    /// </summary>
    public class CimAsyncMultipleResults<T> : IObservable<T>
    {
        private readonly Action<Action<T>> operation;

        internal CimAsyncMultipleResults(Action<Action<T>> operation)
        {
            this.operation = operation;
        }

        /// <summary>
        /// Runs the operation on another thread; it ends in OnCompleted, or in OnError when it
        /// throws. Once the subscription is disposed, the observer hears nothing more.
        /// </summary>
        public IDisposable Subscribe(IObserver<T> observer)
        {
            Subscription subscription = new Subscription();
            Task.Run(() =>
            {
                try
                {
                    operation(item =>
                    {
                        if (!subscription.Disposed)
                        {
                            observer.OnNext(item);
                        }
                    });
                }
                catch (Exception ex)
                {
                    if (!subscription.Disposed)
                    {
                        observer.OnError(ex);
                    }
                    return;
                }

                if (!subscription.Disposed)
                {
                    observer.OnCompleted();
                }
            });
            return subscription;
        }

        private sealed class Subscription : IDisposable
        {
            internal volatile bool Disposed;

            public void Dispose()
            {
                Disposed = true;
            }
        }
    }
}
