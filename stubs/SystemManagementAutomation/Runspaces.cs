// A plain stand-in for Windows PowerShell remoting (System.Management.Automation.Runspaces); host: the remote Windows servers.
// A remote runspace never opens here: Open() fails as it does against a server without a WinRM listener.
using System.Management.Automation.Remoting;

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism
    {
        Default = 0,
        Basic = 1,
        Negotiate = 2,
        NegotiateWithImplicitCredential = 3,
        Credssp = 4,
        Digest = 5,
        Kerberos = 6,
    }

    public enum RunspaceState
    {
        BeforeOpen = 0,
        Opening = 1,
        Opened = 2,
        Closed = 3,
        Closing = 4,
        Broken = 5,
        Disconnecting = 6,
        Disconnected = 7,
        Connecting = 8,
    }

    public sealed class RunspaceStateInfo
    {
        internal RunspaceStateInfo(RunspaceState state, Exception reason)
        {
            State = state;
            Reason = reason;
        }

        public RunspaceState State { get; }
        public Exception Reason { get; }

        public override string ToString() => State.ToString();
    }

    public abstract class RunspaceConnectionInfo
    {
        public PSCredential Credential { get; set; }
        public AuthenticationMechanism AuthenticationMechanism { get; set; }
        /// <summary>Milliseconds.</summary>
        public int OpenTimeout { get; set; } = 180000;
        /// <summary>Milliseconds.</summary>
        public int OperationTimeout { get; set; } = 180000;
        public abstract string ComputerName { get; set; }
    }

    /// <summary>Where a WinRM (WS-Management) runspace connects: http://host:5985/wsman or https://host:5986/wsman.</summary>
    public sealed class WSManConnectionInfo : RunspaceConnectionInfo
    {
        public WSManConnectionInfo()
            : this(new Uri("http://localhost:5985/wsman"))
        {
        }

        public WSManConnectionInfo(Uri uri)
        {
            ConnectionUri = uri ?? throw new ArgumentNullException(nameof(uri));
        }

        public Uri ConnectionUri { get; set; }

        public override string ComputerName
        {
            get => ConnectionUri.Host;
            set => ConnectionUri = new UriBuilder(ConnectionUri) { Host = value }.Uri;
        }

        public bool SkipCACheck { get; set; }
        public bool SkipCNCheck { get; set; }
        public bool SkipRevocationCheck { get; set; }
    }

    public abstract class Runspace : IDisposable
    {
        public abstract RunspaceStateInfo RunspaceStateInfo { get; }
        public abstract RunspaceConnectionInfo ConnectionInfo { get; }
        public abstract void Open();
        public abstract void Close();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>A runspace on a remote Windows server, reached over WinRM.</summary>
    internal sealed class RemoteRunspace : Runspace
    {
        private readonly WSManConnectionInfo connectionInfo;
        private RunspaceStateInfo stateInfo = new RunspaceStateInfo(RunspaceState.BeforeOpen, null);

        internal RemoteRunspace(WSManConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;
        }

        public override RunspaceStateInfo RunspaceStateInfo => stateInfo;

        public override RunspaceConnectionInfo ConnectionInfo => connectionInfo;

        /// <summary>
        /// No WinRM listener answers here, so the open fails with the message WinRM gives for such a server,
        /// and the runspace is left Broken.
        /// </summary>
        public override void Open()
        {
            if (stateInfo.State != RunspaceState.BeforeOpen)
            {
                throw new InvalidRunspaceStateException("Cannot open the runspace because it is in the '" + stateInfo.State + "' state.");
            }
            var error = new PSRemotingTransportException(
                "Connecting to remote server " + connectionInfo.ComputerName + " failed with the following error message : " +
                "WinRM cannot complete the operation. Verify that the specified computer name is valid, that the computer is accessible " +
                "over the network, and that a firewall exception for the WinRM service is enabled and allows access from this computer. " +
                "By default, the WinRM firewall exception for public profiles limits access to remote computers within the same local subnet. " +
                "For more information, see the about_Remote_Troubleshooting Help topic.")
            {
                ErrorCode = -2144108250,
            };
            stateInfo = new RunspaceStateInfo(RunspaceState.Broken, error);
            throw error;
        }

        public override void Close()
        {
            stateInfo = new RunspaceStateInfo(RunspaceState.Closed, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (stateInfo.State == RunspaceState.Opened) Close();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConnectionInfo connectionInfo)
        {
            if (connectionInfo == null) throw new ArgumentNullException(nameof(connectionInfo));
            // Only a WSManConnectionInfo is accepted here. The PowerShell factory also accepts
            // other connection kinds, such as NamedPipeConnectionInfo.
            if (!(connectionInfo is WSManConnectionInfo wsman))
            {
                throw new NotSupportedException("Only WS-Management (WinRM) connections are supported.");
            }
            return new RemoteRunspace(wsman);
        }
    }
}
