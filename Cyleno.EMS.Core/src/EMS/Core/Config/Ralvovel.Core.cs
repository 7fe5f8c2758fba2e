/*
 * Defines a serializable exception type for configuration errors; each constructor passes its
 * arguments straight to AppException.
 */
namespace Cyleno.EMS.Core.Config {
  using System;
  using System.Configuration;
  using Cyleno.EMS.Common;
  using Cyleno.EMS.Common.Utils;
  using System.Runtime.Serialization;


  /// <summary>
  /// Configuration validation exceptions type.
  /// </summary>
  [Serializable]
  public class AppConfigException : AppException {

    /// <summary>
    /// Rebuilds an instance during deserialization by handing the stored data to the base
    /// constructor.
    /// </summary>
    protected AppConfigException(SerializationInfo info, StreamingContext context) : base(info, context) {
    }

    public AppConfigException(string message, Exception innerException) : base(message, innerException) {
    }

    public AppConfigException(string message) : base(message) {
    }
    
  }
}
