// Stand-in for the PowerShell engine: the records and value types that cmdlets hand to the engine
// or take as parameters (errors, progress, credentials, switches, wildcards, wrapped objects).
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management.Automation
{
    public enum ErrorCategory
    {
        NotSpecified,
        OpenError,
        CloseError,
        InvalidArgument,
        InvalidData,
        InvalidOperation,
        ObjectNotFound,
        ReadError,
        PermissionDenied
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            if (exception == null)
                throw new ArgumentNullException("exception");
            Exception = exception;
            FullyQualifiedErrorId = errorId;
            Category = errorCategory;
            TargetObject = targetObject;
        }

        public Exception Exception { get; private set; }

        public string FullyQualifiedErrorId { get; private set; }

        public ErrorCategory Category { get; private set; }

        public object TargetObject { get; private set; }

        public override string ToString()
        {
            return Exception.Message;
        }
    }

    public enum ProgressRecordType
    {
        Processing,
        Completed
    }

    public class ProgressRecord
    {
        public ProgressRecord(int activityId, string activity, string statusDescription)
        {
            ActivityId = activityId;
            Activity = activity;
            StatusDescription = statusDescription;
        }

        public int ActivityId { get; private set; }

        public string Activity { get; set; }

        public string StatusDescription { get; set; }

        /// <summary>
        /// PercentComplete starts at 0 here. PowerShell's ProgressRecord starts it at -1, meaning
        /// no percentage, and refuses values above 100.
        /// </summary>
        public int PercentComplete { get; set; }

        public ProgressRecordType RecordType { get; set; }
    }

    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }

        public SecureString Password { get; private set; }

        /// <summary>
        /// A user name of the form domain\user is split into domain and user.
        /// </summary>
        public NetworkCredential GetNetworkCredential()
        {
            int slash = UserName.IndexOf('\\');
            return slash < 0
                ? new NetworkCredential(UserName, Password)
                : new NetworkCredential(UserName.Substring(slash + 1), Password, UserName.Substring(0, slash));
        }
    }

    public struct SwitchParameter
    {
        private readonly bool m_isPresent;

        public SwitchParameter(bool isPresent)
        {
            m_isPresent = isPresent;
        }

        public bool IsPresent
        {
            get { return m_isPresent; }
        }

        public static implicit operator bool(SwitchParameter switchParameter)
        {
            return switchParameter.m_isPresent;
        }

        public static implicit operator SwitchParameter(bool value)
        {
            return new SwitchParameter(value);
        }

        public override string ToString()
        {
            return m_isPresent.ToString();
        }
    }

    [Flags]
    public enum WildcardOptions
    {
        None = 0,
        IgnoreCase = 2
    }

    /// <summary>
    /// * any characters, ? one character, [abc] or [a-c] one of a set, ` escapes the next character.
    /// </summary>
    public sealed class WildcardPattern
    {
        private readonly Regex m_regex;

        public WildcardPattern(string pattern, WildcardOptions options)
        {
            var regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                int close;
                if (c == '*')
                    regex.Append(".*");
                else if (c == '?')
                    regex.Append('.');
                else if (c == '[' && (close = pattern.IndexOf(']', i + 1)) > i + 1)
                {
                    regex.Append('[').Append(pattern.Substring(i + 1, close - i - 1).Replace("\\", "\\\\")).Append(']');
                    i = close;
                }
                else
                {
                    // A '[' with no closing ']' after it also lands here and is matched as a
                    // literal character. PowerShell reports such a pattern as invalid.
                    if (c == '`' && i + 1 < pattern.Length)
                        c = pattern[++i];
                    regex.Append(Regex.Escape(c.ToString()));
                }
            }
            regex.Append('$');
            // IgnoreCase always compares culture-invariantly here. PowerShell uses the current
            // culture unless CultureInvariant, which this enum lacks, is also given.
            m_regex = new Regex(regex.ToString(), RegexOptions.Singleline | ((options & WildcardOptions.IgnoreCase) != 0 ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant : RegexOptions.None));
        }

        public bool IsMatch(string input)
        {
            return input != null && m_regex.IsMatch(input);
        }
    }

    public class PSObject
    {
        public PSObject()
        {
        }

        /// <summary>
        /// A null object is accepted here and gives an empty ToString. PowerShell's PSObject
        /// constructor throws ArgumentNullException for null.
        /// </summary>
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; private set; }

        public override string ToString()
        {
            return BaseObject == null ? string.Empty : BaseObject.ToString();
        }
    }
}

namespace System.Management.Automation.Internal
{
    public static class AutomationNull
    {
        private static readonly PSObject s_value = new PSObject();

        /// <summary>
        /// What a command that wrote nothing yields.
        /// </summary>
        public static PSObject Value
        {
            get { return s_value; }
        }
    }
}
