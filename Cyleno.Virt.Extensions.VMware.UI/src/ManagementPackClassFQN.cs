/*
 * Parses a "pack!class" reference and resolves it against a management group to the matching
 * management pack and class objects. The constructor checks the text and group, reconnects a
 * disconnected group, splits on '!' and resolves at once. So a constructed instance carries both
 * resolved objects; otherwise construction has thrown.
 */
using System;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.Virt.Extensions.VMware.UI
{
    internal sealed class ManagementPackClassFQN
    {
        private readonly string[] _fullyQualifiedName;

        private ManagementPack _managementPack;
        private ManagementPackClass _managementPackClass;

        public ManagementPackClassFQN(string managementPackClassFQN, ManagementGroup managementGroup)
        {
            if (string.IsNullOrWhiteSpace(managementPackClassFQN))
            {
                throw new ArgumentNullException($"{nameof(managementPackClassFQN)}");
            }

            if (managementGroup == null)
            {
                throw new ArgumentNullException($"{nameof(managementGroup)}");
            }

            if (!managementGroup.IsConnected)
            {
                managementGroup.Reconnect();
            }

            // Exactly one '!' with non-blank text on both sides is required: "Lib!VMHOST" gives
            // the parts "Lib" and "VMHOST", while "Lib!A!B" splits into three parts and is
            // rejected.
            _fullyQualifiedName = managementPackClassFQN.Split('!');
            if (_fullyQualifiedName.Length != 2 ||
                string.IsNullOrWhiteSpace(_fullyQualifiedName[0]) ||
                string.IsNullOrWhiteSpace(_fullyQualifiedName[1]))
            {
                throw new ArgumentException($"{nameof(managementPackClassFQN)}");
            }

            if (managementGroup != null)
            {
                Resolve(managementGroup);
            }
        }

        public string ManagementPackName
        {
            get { return _fullyQualifiedName[0]; }
        }

        public string ManagementPackClassName
        {
            get { return _fullyQualifiedName[1]; }
        }

        public ManagementPack ManagementPack
        {
            get { return _managementPack; }
        }

        public ManagementPackClass ManagementPackClass
        {
            get { return _managementPackClass; }
        }

        private ManagementPackClassFQN Resolve(ManagementGroup managementGroup)
        {
            // Resolution runs once per instance; a second call throws here.
            if (_managementPackClass != null)
            {
                throw new InvalidOperationException();
            }
            
            // A missing pack already fails inside SdkHelper with this assembly's
            // ObjectNotFoundException.
            _managementPack = SdkHelper.GetManagementPackByName(managementGroup, _fullyQualifiedName[0]);
            try
            {
                _managementPackClass = _managementPack.GetClass(_fullyQualifiedName[1]);
            }
            catch (Microsoft.EnterpriseManagement.Common.ObjectNotFoundException e)
            {
                // The SDK's not-found exception is wrapped in this assembly's
                // ObjectNotFoundException, with the original kept as the inner exception, so a
                // missing pack and a missing class fail with the same type.
                throw new ObjectNotFoundException(typeof(ManagementPackClass), _fullyQualifiedName[1], e);
            }

            return this;
        }
    }
}
