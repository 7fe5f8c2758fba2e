/*
 * Wraps an installer session opened on a package path and keeps only its integer handle. Every
 * call turns the handle back into a session, and the Session getter throws when it no longer
 * resolves. DoAction throws with the action's name and code on any result other than success.
 * VmMsiComboBox takes a session handle and reads the ComboBox rows keyed by one property, along
 * with that property's current value.
 */
using System;
using WindowsInstaller;

namespace Cyleno.Setup.MsiLibrary
{
    /// <summary>
    /// An open Windows Installer session on a product's package.
    /// </summary>
    public class VmMsiInstall : IDisposable
    {
        public VmMsiInstall(string packagePath)
        {
            Handle = Session.Open(packagePath).Handle;
        }

        public int Handle { get; private set; }

        Session Session
        {
            // Looked up on each use, so a handle that no longer resolves is caught here instead of
            // being used.
            get { return Session.FromHandle(Handle) ?? throw new InvalidOperationException("The installer session is closed."); }
        }

        public void DoAction(string action)
        {
            uint result = Session.DoAction(action);
            if (result != Session.ERROR_SUCCESS)
                throw new InvalidOperationException("Installer action " + action + " failed with " + result + ".");
        }

        public string GetProperty(string name)
        {
            return Session.GetProperty(name);
        }

        public void CloseHandle()
        {
            // A zero handle counts as closed, so a second call, or Dispose after CloseHandle, only
            // sets it to 0 again.
            if (Handle != 0)
                Session.Close(Handle);
            Handle = 0;
        }

        public void Dispose()
        {
            CloseHandle();
        }
    }

    /// <summary>
    /// The ComboBox table rows of an installer property and the property's value, the selection.
    /// </summary>
    public class VmMsiComboBox
    {
        private readonly string m_property;
        private readonly int m_handle;

        public VmMsiComboBox(string property, int handle)
        {
            m_property = property;
            m_handle = handle;
        }

        public string[] Get()
        {
            // The Value of each row whose Key is the property, in table order; an empty array when
            // none match.
            return Session.FromHandle(m_handle).ComboBox.FindAll(row => row.Key == m_property).ConvertAll(row => row.Value).ToArray();
        }

        public string GetSelection()
        {
            return Session.FromHandle(m_handle).GetProperty(m_property);
        }
    }
}
