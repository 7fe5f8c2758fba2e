/*
 * Opens management console views from WPF code. Each OpenView overload first finds the active WPF
 * window and asks FrameworkServices for the IConsoleForm tied to that window. It then reads the
 * IManagementGroupSession from the form's Site. Finally it passes the form and its management
 * group to ViewSupport.LaunchNewConsole. OpenAlertView and OpenStateView are shortcuts that open
 * the built-in alert and state views.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

using Microsoft.EnterpriseManagement.Mom.UI;
using Microsoft.EnterpriseManagement.Mom.Internal.UI.Common;
using Microsoft.EnterpriseManagement.ConsoleFramework;

namespace Cyleno.Visualization.Library.Controls.Utils
{
    public static class SCOMConsole
    {
        public static void OpenView(SystemView view, Guid viewTarget, Guid viewTargetType)
        {
            // SingleOrDefault yields null when no window is active and throws if more than one
            // reports IsActive.
            var icform = FrameworkServices.GetService<IConsoleForm>(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive));
            IComponent form = (IComponent)icform;
            var frm = (IManagementGroupSession)form.Site.GetService(typeof(IManagementGroupSession));
            ViewSupport.LaunchNewConsole(form, view, viewTarget, viewTargetType, frm.ManagementGroup);
        }

        /// <summary>
        /// Opens a view by name instead of a built-in SystemView; mp goes to LaunchNewConsole ahead
        /// of viewTargetType, unlike the parameter order here.
        /// </summary>
        public static void OpenView(string viewName, Guid viewTarget, Guid viewTargetType, Guid mp)
        {
            var icform = FrameworkServices.GetService<IConsoleForm>(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive));
            IComponent form = (IComponent)icform;
            var frm = (IManagementGroupSession)form.Site.GetService(typeof(IManagementGroupSession));
            ViewSupport.LaunchNewConsole(form, viewName, viewTarget, mp, viewTargetType, frm.ManagementGroup);
        }

        public static void OpenAlertView(Guid viewTarget, Guid viewTargetType)
        {
            OpenView(SystemView.Alert, viewTarget, viewTargetType);
        }

        public static void OpenStateView(Guid viewTarget, Guid viewTargetType)
        {
            OpenView(SystemView.State, viewTarget, viewTargetType);
        }
    }
}
