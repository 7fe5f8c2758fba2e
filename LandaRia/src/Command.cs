/*
 * Wraps a CommandCode with optional arguments as a serializable IPollResult, which it shares with
 * Job, so either can be handed over where that interface is expected.
 */
using System;
using Cyleno.LicenseServer;

namespace LandaRia
{
    [Serializable]
    public class Command : IPollResult
    {
        private CommandCode _code;
        private object[] _parameters;

        public Command(CommandCode code)
        {
            _code = code;
            _parameters = null;
        }

        public Command(CommandCode code, object[] parameters)
        {
            _code = code;
            _parameters = parameters;
        }

        public CommandCode Code
        {
            get { return _code; }
        }

        public object[] Parameters
        {
            get 
            {
                // A null argument list is reported as a fresh empty array, so callers can loop
                // without a null check; otherwise the stored array itself is returned.
                if (null != _parameters)
                    return _parameters;
                else
                    return new object[0];
            }
        }
    }
}
