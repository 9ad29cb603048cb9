using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using DraroTec.Modules.Helper.CIM;

/// <summary>
/// Observer for a streamed CIM method call: collects streamed instances and the last reported
/// RequestState, and lets one caller block in GetResult until the operation completes or fails.
/// </summary>
internal class AsyncOperationObserver : IObserver<CimMethodResultBase>, IDisposable
{
    private readonly ManualResetEventSlim completedEvent = new ManualResetEventSlim(false);
    private readonly List<CimInstance> instances = new List<CimInstance>();
    /// <summary>
    /// Stays Failed unless an out-parameter instance reports a RequestState, so a call that never
    /// reports one is treated as failed.
    /// </summary>
    private RequestStateEnum requestState = RequestStateEnum.Failed;
    private Exception error;
    private bool disposed;

    public void OnCompleted()
    {
        completedEvent.Set();
    }

    public void OnError(Exception error)
    {
        // If the method invocation results in an error, writes the error message and keeps the
        // error for GetResult.
        Console.WriteLine("Error: {0}", error.Message);
        this.error = error;
        // The event must be set on error too, otherwise GetResult would wait forever.
        completedEvent.Set();
    }

    public void OnNext(CimMethodResultBase result)
    {
        // Streamed partial results and the final method result both arrive through OnNext, so each
        // is checked by type.
        CimMethodStreamedResult streamedResult = result as CimMethodStreamedResult;

        if (streamedResult != null)
        {
            // a streamed result is a partial result that gets accumulated 
            // and returned once the operation has completed.
            if (string.Equals(streamedResult.ParameterName, "STREAMED_ITEM_NAME", StringComparison.OrdinalIgnoreCase))
                instances.AddRange((CimInstance[])streamedResult.ItemValue);
        }

        CimMethodResult r = result as CimMethodResult;

        if (r != null && r.OutParameters != null)
        {
            CimInstance cimOutput = null;
            CimMethodParameter cimReturn = r.OutParameters["CimOutputInstance"];
            if (cimReturn != null)
                cimOutput = (CimInstance)cimReturn.Value;
            // When both out parameters are present, the later one wins; of the plural one's
            // instances, the last.
            cimReturn = r.OutParameters["CimOutputInstances"];
            if (cimReturn != null)
                cimOutput = ((CimInstance[])cimReturn.Value)?.LastOrDefault();

            if (cimOutput != null)
            {
                CimProperty cimProgress = cimOutput.CimInstanceProperties["RequestState"];
                if (cimProgress != null)
                {
                    // Assumes the property holds a value that casts directly to RequestStateEnum;
                    // any other boxed type throws here.
                    requestState = (RequestStateEnum)cimProgress.Value;
                }
            }
        }
    }

    /// <summary>
    /// Blocks with no timeout until OnCompleted or OnError runs, then throws the error that OnError
    /// received. The list returned is the observer's own, not a copy.
    /// </summary>
    public void GetResult(out List<CimInstance> response, out RequestStateEnum state)
    {
        completedEvent.Wait();
        if (error != null)
            ExceptionDispatchInfo.Throw(error);
        response = instances;
        state = requestState;
    }

    public void Dispose()
    {
        if (!disposed)
        {
            completedEvent.Dispose();
            disposed = true;
        }
    }
}

/// <summary>
/// Static callbacks attached by CreateOperationOptions; they only write to the console.
/// </summary>
internal class OperationCallbacks
{
    private OperationCallbacks()
    {
    }

    public static void WriteMessage(uint channel, string message)
    {
        Console.WriteLine("WriteMessage");
        Console.WriteLine("Channel {0}: {1}", channel, message);
    }

    public static void WriteProgress(string activity, string currentOperation, string statusDescription, uint percentageCompleted, uint secondsRemaining)
    {
        Console.WriteLine("WriteProgress");
        Console.WriteLine("{0} {1} {2}% {3}s", currentOperation, statusDescription, percentageCompleted, secondsRemaining);
    }

    public static CimResponseType WriteError(CimInstance instance)
    {
        Console.WriteLine("WriteError");
        Console.WriteLine("An error was reported by the operation.");
        // Answering Yes lets the operation continue after a reported error.
        return CimResponseType.Yes;
    }

    public static CimResponseType PromptUser(string message, CimPromptType promptType)
    {
        Console.WriteLine("PromptUser");
        Console.WriteLine("Prompt: {0}", message);
        // Every prompt is answered Yes automatically, so no operation ever waits for input.
        return CimResponseType.Yes;
    }
}
