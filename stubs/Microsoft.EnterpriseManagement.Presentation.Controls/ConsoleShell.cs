// Stand-in for the Operations Manager console shell's services that the dashboard widgets (020)
// call to open console views. The console itself is a host program that is not here: a window
// that is no console form has no console services, so opening a view fails as it would outside
// the console.
using System;
using System.ComponentModel;
using System.Windows;

namespace Microsoft.EnterpriseManagement.ConsoleFramework
{
    /// <summary>A console form: the window's site offers the console's services.</summary>
    public interface IConsoleForm
    {
    }

    public static class FrameworkServices
    {
        /// <summary>The window's service of that type (the console form is the window itself).</summary>
        public static T GetService<T>(Window window) where T : class
        {
            return window as T ?? throw new InvalidOperationException("The window is not a console form: the console is not running.");
        }
    }
}

namespace Microsoft.EnterpriseManagement.Mom.Internal.UI.Common
{
    /// <summary>The console session's connection to its management group.</summary>
    public interface IManagementGroupSession
    {
        ManagementGroup ManagementGroup { get; }
    }
}

namespace Microsoft.EnterpriseManagement.Mom.UI
{
    public enum SystemView
    {
        Alert,
        State
    }

    public static class ViewSupport
    {
        /// <summary>Opens a console window with the system view of the target.</summary>
        public static void LaunchNewConsole(IComponent form, SystemView view, Guid viewTarget, Guid viewTargetType, ManagementGroup managementGroup)
        {
            throw new NotSupportedException("Console views open only in the console.");
        }

        /// <summary>Opens a console window with the view of that name (of the pack) on the target.</summary>
        public static void LaunchNewConsole(IComponent form, string viewName, Guid viewTarget, Guid managementPackId, Guid viewTargetType, ManagementGroup managementGroup)
        {
            throw new NotSupportedException("Console views open only in the console.");
        }
    }
}
