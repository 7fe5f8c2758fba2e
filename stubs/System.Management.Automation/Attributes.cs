// Stand-in for the PowerShell engine: the attributes that declare a cmdlet and its parameters, the
// argument validation and transformation bases the runner applies when it binds a parameter, and
// the standard verb names.
using System.Collections;
using System.Security;

namespace System.Management.Automation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; private set; }

        public string NounName { get; private set; }

        public string DefaultParameterSetName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class ParameterAttribute : Attribute
    {
        public const string AllParameterSets = "__AllParameterSets";

        public ParameterAttribute()
        {
            Position = int.MinValue;
            ParameterSetName = AllParameterSets;
        }

        public bool Mandatory { get; set; }

        public int Position { get; set; }

        public bool ValueFromPipeline { get; set; }

        public bool ValueFromPipelineByPropertyName { get; set; }

        public string ParameterSetName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class AliasAttribute : Attribute
    {
        public AliasAttribute(params string[] aliasNames)
        {
            AliasNames = aliasNames;
        }

        public string[] AliasNames { get; private set; }
    }

    /// <summary>
    /// Checks a parameter's value after it is converted to the parameter's type; throws to refuse it.
    /// </summary>
    public abstract class ValidateArgumentsAttribute : Attribute
    {
        protected abstract void Validate(object arguments, EngineIntrinsics engineIntrinsics);

        internal void InternalValidate(object arguments, EngineIntrinsics engineIntrinsics)
        {
            Validate(arguments, engineIntrinsics);
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ValidateNotNullAttribute : ValidateArgumentsAttribute
    {
        /// <summary>
        /// This stub and ValidateNotNullOrEmpty below refuse values with ArgumentException, whereas
        /// PowerShell's validators throw ValidationMetadataException.
        /// </summary>
        protected override void Validate(object arguments, EngineIntrinsics engineIntrinsics)
        {
            if (arguments == null)
                throw new ArgumentException("The argument is null.");
            if (arguments is IEnumerable && !(arguments is string))
                foreach (object item in (IEnumerable)arguments)
                    if (item == null)
                        throw new ArgumentException("The argument contains a null element.");
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ValidateNotNullOrEmptyAttribute : ValidateArgumentsAttribute
    {
        protected override void Validate(object arguments, EngineIntrinsics engineIntrinsics)
        {
            if (arguments == null || arguments as string == string.Empty)
                throw new ArgumentException("The argument is null or empty.");
            if (arguments is IEnumerable && !(arguments is string))
            {
                bool empty = true;
                foreach (object item in (IEnumerable)arguments)
                {
                    empty = false;
                    if (item == null || item as string == string.Empty)
                        throw new ArgumentException("The argument contains a null or empty element.");
                }
                if (empty)
                    throw new ArgumentException("The argument is an empty collection.");
            }
        }
    }

    /// <summary>
    /// Turns the value given for a parameter into another before it is converted and validated.
    /// </summary>
    public abstract class ArgumentTransformationAttribute : Attribute
    {
        public abstract object Transform(EngineIntrinsics engineIntrinsics, object inputData);
    }

    /// <summary>
    /// A user name given for a credential parameter is completed by asking the host for the password.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class CredentialAttribute : ArgumentTransformationAttribute
    {
        public override object Transform(EngineIntrinsics engineIntrinsics, object inputData)
        {
            string userName = inputData as string;
            // A null input is returned unchanged in this stub, whereas PowerShell prompts the host
            // for a whole credential.
            if (userName == null)
                return inputData;
            string password = engineIntrinsics.InvokeCommand.Runner.Prompt("Password for user " + userName);
            if (password == null)
                throw new ArgumentException("No password was given for user " + userName + ".");
            var secure = new SecureString();
            foreach (char c in password)
                secure.AppendChar(c);
            return new PSCredential(userName, secure);
        }
    }

    public static class VerbsCommon
    {
        public const string Add = "Add";
        public const string Get = "Get";
        public const string Move = "Move";
        public const string New = "New";
        public const string Remove = "Remove";
        public const string Rename = "Rename";
        public const string Set = "Set";
    }

    public static class VerbsData
    {
        public const string Out = "Out";
    }

    public static class VerbsLifecycle
    {
        public const string Disable = "Disable";
        public const string Enable = "Enable";
        public const string Install = "Install";
        public const string Start = "Start";
    }

    public static class VerbsCommunications
    {
        public const string Connect = "Connect";
        public const string Disconnect = "Disconnect";
    }

    public static class VerbsDiagnostic
    {
        public const string Test = "Test";
    }
}
