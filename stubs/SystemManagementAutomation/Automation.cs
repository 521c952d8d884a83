// A plain stand-in for Windows PowerShell remoting (System.Management.Automation); host: the remote Windows servers.
// It holds only the types and members part 001 calls. No PowerShell engine runs here: opening a remote runspace
// fails the way it does against a server without a WinRM listener (PSRemotingTransportException), so the
// program's own offline paths run; a pipeline on a runspace that is not open throws InvalidRunspaceStateException.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Security;

namespace System.Management.Automation
{
    /// <summary>A user name and a password, as handed to a remote connection.</summary>
    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            if (string.IsNullOrEmpty(userName)) throw new ArgumentException("Cannot process argument because the value of argument \"userName\" is not valid.", nameof(userName));
            UserName = userName;
            Password = password ?? throw new ArgumentNullException(nameof(password));
        }

        public string UserName { get; }
        public SecureString Password { get; }

        public NetworkCredential GetNetworkCredential()
        {
            int slash = UserName.IndexOf('\\');
            string domain = slash > 0 ? UserName.Substring(0, slash) : string.Empty;
            string user = slash > 0 ? UserName.Substring(slash + 1) : UserName;
            return new NetworkCredential(user, Password, domain);
        }
    }

    /// <summary>Base of a named member of a PSObject.</summary>
    public abstract class PSMemberInfo
    {
        public string Name { get; protected set; }
        public abstract object Value { get; set; }
    }

    public abstract class PSPropertyInfo : PSMemberInfo
    {
    }

    /// <summary>A note property: a name with a value, as [pscustomobject]@{...} produces.</summary>
    public class PSNoteProperty : PSPropertyInfo
    {
        private object value;

        public PSNoteProperty(string name, object value)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            this.value = value;
        }

        public override object Value { get => value; set => this.value = value; }

        public override string ToString() => Name + "=" + value;
    }

    /// <summary>Members looked up by name, ignoring case; an unknown name gives null.</summary>
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        private readonly List<T> items = new List<T>();

        public T this[string name]
        {
            get
            {
                if (name == null) throw new ArgumentNullException(nameof(name));
                foreach (T item in items)
                {
                    if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)) return item;
                }
                return null;
            }
        }

        public void Add(T member)
        {
            if (this[member.Name] != null) throw new ExtendedTypeSystemException("The member \"" + member.Name + "\" is already present.");
            items.Add(member);
        }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>One object of a pipeline's output.</summary>
    public class PSObject
    {
        private readonly PSMemberInfoCollection<PSMemberInfo> members = new PSMemberInfoCollection<PSMemberInfo>();
        private readonly PSMemberInfoCollection<PSPropertyInfo> properties = new PSMemberInfoCollection<PSPropertyInfo>();

        public PSObject()
        {
        }

        public PSObject(object obj)
        {
            BaseObject = obj ?? throw new ArgumentNullException(nameof(obj));
        }

        public object BaseObject { get; }

        public PSMemberInfoCollection<PSMemberInfo> Members => members;

        public PSMemberInfoCollection<PSPropertyInfo> Properties => properties;

        /// <summary>Adds a note property, reachable through both Members and Properties.</summary>
        public void AddNoteProperty(string name, object value)
        {
            var property = new PSNoteProperty(name, value);
            members.Add(property);
            properties.Add(property);
        }

        public override string ToString()
        {
            if (BaseObject != null) return BaseObject.ToString();
            var parts = new List<string>();
            foreach (PSPropertyInfo p in properties) parts.Add(p.ToString());
            return "@{" + string.Join("; ", parts) + "}";
        }
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
            FullyQualifiedErrorId = errorId;
            CategoryInfo = errorCategory;
            TargetObject = targetObject;
        }

        public Exception Exception { get; }
        public string FullyQualifiedErrorId { get; }
        public ErrorCategory CategoryInfo { get; }
        public object TargetObject { get; }

        public override string ToString() => Exception?.Message ?? FullyQualifiedErrorId;
    }

    public enum ErrorCategory
    {
        NotSpecified = 0,
        OpenError = 3,
        ConnectionError = 5,
        InvalidOperation = 14,
        ResourceUnavailable = 28,
    }

    /// <summary>A stream of pipeline records, such as the error stream.</summary>
    public class PSDataCollection<T> : Collection<T>
    {
    }

    public sealed class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();

        public void ClearStreams() => Error.Clear();
    }

    public sealed class Command
    {
        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; }
        public bool IsScript { get; }
    }

    /// <summary>The commands of a pipeline.</summary>
    public sealed class PSCommand
    {
        internal List<Command> Commands { get; } = new List<Command>();

        public void Clear() => Commands.Clear();
    }

    /// <summary>A pipeline of scripts to run on a runspace.</summary>
    public sealed class PowerShell : IDisposable
    {
        private PowerShell()
        {
        }

        public static PowerShell Create() => new PowerShell();

        public Runspace Runspace { get; set; }

        public PSCommand Commands { get; set; } = new PSCommand();

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public bool HadErrors => Streams.Error.Count > 0;

        public PowerShell AddScript(string script)
        {
            Commands.Commands.Add(new Command(script, true));
            return this;
        }

        /// <summary>
        /// Runs the pipeline. Only a remote runspace can run one here, and it never opens, so this always throws
        /// as PowerShell does for a runspace that is not open.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            if (Commands.Commands.Count == 0) throw new InvalidOperationException("No commands are specified.");
            RunspaceState state = Runspace?.RunspaceStateInfo.State ?? RunspaceState.BeforeOpen;
            throw new InvalidRunspaceStateException(
                "Cannot perform operation because the runspace is not in the 'Opened' state. Current state of runspace is '" + state + "'.");
        }

        public void Dispose()
        {
        }
    }

    public class RuntimeException : SystemException
    {
        public RuntimeException(string message) : base(message)
        {
        }

        public RuntimeException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ExtendedTypeSystemException : RuntimeException
    {
        public ExtendedTypeSystemException(string message) : base(message)
        {
        }
    }

    public class InvalidRunspaceStateException : SystemException
    {
        public InvalidRunspaceStateException(string message) : base(message)
        {
        }
    }
}

namespace System.Management.Automation.Remoting
{
    /// <summary>What WinRM reports when the remote end cannot be reached.</summary>
    public class PSRemotingTransportException : RuntimeException
    {
        public PSRemotingTransportException(string message) : base(message)
        {
        }

        public PSRemotingTransportException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public int ErrorCode { get; set; }

        public string TransportMessage { get; set; }
    }
}
