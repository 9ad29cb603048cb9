// Stand-in for MMI and the CIM server: session credentials and the options of an operation.
using System.Net;
using System.Security;

namespace Microsoft.Management.Infrastructure.Options
{
    public delegate void WriteMessageCallback(uint channel, string message);

    public delegate void WriteProgressCallback(string activity, string currentOperation, string statusDescription, uint percentageCompleted, uint secondsRemaining);

    public delegate CimResponseType WriteErrorCallback(CimInstance instance);

    public delegate CimResponseType PromptUserCallback(string message, CimPromptType promptType);

    public class CimCredential
    {
        /// <summary>
        /// The authentication mechanism and the domain are ignored in this stub, unlike MMI, whose
        /// credential carries both; only the user name and password are kept for the server's
        /// account check.
        /// </summary>
        public CimCredential(PasswordAuthenticationMechanism authenticationMechanism, string domain, string userName, SecureString password)
        {
            UserName = userName;
            Password = new NetworkCredential(string.Empty, password).Password;
        }

        internal string UserName { get; }

        internal string Password { get; }
    }

    public class CimSessionOptions
    {
        internal CimCredential Credential { get; private set; }

        public void AddDestinationCredentials(CimCredential credential)
        {
            Credential = credential;
        }
    }

    public class WSManSessionOptions : CimSessionOptions
    {
    }

    /// <summary>
    /// The callbacks can only be set, as in MMI; the server reads them.
    /// </summary>
    public class CimOperationOptions
    {
        public bool EnableMethodResultStreaming { get; set; }

        public WriteMessageCallback WriteMessage { internal get; set; }

        public WriteProgressCallback WriteProgress { internal get; set; }

        public WriteErrorCallback WriteError { internal get; set; }

        public PromptUserCallback PromptUser { internal get; set; }
    }
}
