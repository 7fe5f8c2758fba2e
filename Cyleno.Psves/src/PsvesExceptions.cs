/*
 * Exception types that carry the data behind their messages, keeping the names, values and
 * connection details as fields beside the formatted text. The message texts come from format
 * strings in Resources. The connection exceptions share a base that copies the server name and
 * port from the connection and builds its Message from the base text plus
 * ExpandInnerExceptionMessage.
 */
using System;
using System.Management.Automation;
using Cyleno.Psves.Helpers;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
  [Serializable]
  public sealed class PsvesAssertFailedException : PsvesException
  {
    public PsvesAssertFailedException(string message)
      : base(message)
    {
    }
  }

#region "ClApi related exceptions"

  [Serializable]
  public sealed class ClApiObjectNotFoundException : PsvesException
  {
    public readonly string ObjectName;
    public readonly string ProviderName;

    /// <summary>
    /// Resources.ClApiObjectNotFoundException receives objName as {0} and provider as {1}.
    /// </summary>
    internal ClApiObjectNotFoundException(string objName, string provider)
      : base(string.Format(Resources.ClApiObjectNotFoundException, objName, provider))
    {
      ObjectName = objName;
      ProviderName = provider;
    }
  }

  /// <summary>
  /// Property value wasn't passed validation
  /// </summary>
  [Serializable]
  public sealed class ClApiPropertyValueValidationException : PsvesException
  {
    public readonly string PropertyName;
    public readonly string PropertyValue;
    public readonly string Pattern;
    public readonly string ProviderName;

    /// <summary>
    /// The message shows the property, the rejected value, the provider and the pattern.
    /// </summary>
    internal ClApiPropertyValueValidationException(string propertyName, string value, string pattern, string provider)
      : base(string.Format(Resources.ClApiPropertyValueValidationException, value, provider, propertyName, pattern))
    {
      // The format order differs from the parameter order: the resource string gets value as {0},
      // provider as {1}, propertyName as {2} and pattern as {3}.
      PropertyName = propertyName;
      PropertyValue = value;
      ProviderName = provider;
      Pattern = pattern;
    }
  }

  /// <summary>
  /// Common class for connection related exception
  /// </summary>
  [Serializable]
  public abstract class ClApiConnectionException : PsvesException
  {
    /// <summary>
    /// conn is dereferenced at once, so it must not be null.
    /// </summary>
    internal ClApiConnectionException(string message, VesConnection conn, Exception cause)
      : base(message, cause)
    {
      ComputerName = conn.ComputerName;
      Port = conn.Port;
      Connection = conn;
    }

    public VesConnection Connection { get; private set; }

    public readonly string ComputerName;
    public readonly int Port;

    public override string Message
    {
      get
      {
        // A null base message is treated as empty. When ExpandInnerExceptionMessage returns text,
        // the base message goes through StringUtils.TrimEndDot and ". Reason: " plus that text is
        // appended; otherwise the base message is returned alone.
        string baseMessage = base.Message ?? string.Empty;
        string detailedMessage = ExpandInnerExceptionMessage();

        if (!string.IsNullOrEmpty(detailedMessage))
        {
          return StringUtils.TrimEndDot(baseMessage) + ". Reason: " + detailedMessage;
        }
        return baseMessage;
      }
    }
  }

  /// <summary>
  /// Connection failed while establishing
  /// </summary>
  [Serializable]
  public sealed class ClApiOpenConnectionException : ClApiConnectionException
  {
    static readonly string c_Message = Resources.ClApiOpenConnectionException;

    /// <summary>
    /// The open-failure message carries only the computer name; the port stays in the Port field.
    /// </summary>
    internal ClApiOpenConnectionException(VesConnection conn, Exception cause)
      : base(string.Format(c_Message, conn.ComputerName), conn, cause)
    {
    }
  }

  /// <summary>
  /// Connection was dropped during cmdlet execution
  /// </summary>
  [Serializable]
  public sealed class ClApiConnectionLostException : ClApiConnectionException
  {
    static readonly string c_Message = Resources.ClApiOpenConnectionException;

    /// <summary>
    /// The message is the cause's own message, so cause must not be null.
    /// </summary>
    internal ClApiConnectionLostException(VesConnection conn, Exception cause)
      : base(cause.Message, conn, cause)
    {
    }
  }
#endregion 
}
