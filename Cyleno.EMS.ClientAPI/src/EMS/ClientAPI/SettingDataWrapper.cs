/*
 * Wraps a setting contract so it can be handled through one object: the wrapper both holds the
 * contract through its ContractHolder base and implements ObjectSettingDataContract itself,
 * forwarding every member to the held instance returned by Contract. The session passed to the
 * constructor is stored in Session and handed back by the GetSession override. The Value and
 * Overriden setters write into the held contract, and Save hands over to the base SaveInstance.
 */
using System;
using Cyleno.EMS.ClientAPI.Framework;

namespace Cyleno.EMS.ClientAPI
{
    public class SettingDataWrapper : ContractHolder<ObjectSettingDataContract>, IContractProvider<ObjectSettingDataContract>, ObjectSettingDataContract
    {
        /// <summary>
        /// The base constructor receives the contract first; Session is assigned only afterwards,
        /// so it is still unset while the base constructor runs.
        /// </summary>
        public SettingDataWrapper(ConnectionSession session, ObjectSettingDataContract dataContract)
            : base(dataContract)
        {
            Session = session;
        }

        protected override ConnectionSession GetSession()
        {
            return Session;
        }

        public void Save()
        {
            SaveInstance();
        }

        /// <summary>
        /// Every forwarding member below reads through this property, so they all see the same
        /// ContractDataInst.
        /// </summary>
        public ObjectSettingDataContract Contract
        {
            get
            {
                return ContractDataInst;
            }
        }

        public string Level
        {
            get
            {
                return Contract.Level;
            }
        }

        public string Owner
        {
            get
            {
                return Contract.Owner;
            }
        }

        public string Name
        {
            get
            {
                return Contract.Name;
            }
        }

        public object Value
        {
            get
            {
                return Contract.Value;
            }
            set
            {
                Contract.Value = value;
            }
        }

        public object DefaultValue
        {
            get
            {
                return Contract.DefaultValue;
            }
        }

        public string Description
        {
            get
            {
                return Contract.Description;
            }
        }

        public bool Overriden
        {
            get
            {
                return Contract.Overriden;
            }
            set
            {
                Contract.Overriden = value;
            }
        }

        public bool RequireRestart
        {
            get
            {
                return Contract.RequireRestart;
            }
        }

        public System.Type Type
        {
            get
            {
                return Contract.Type;
            }
        }

        public string ValidateRegex
        {
            get
            {
                return Contract.ValidateRegex;
            }
        }
    }
}
