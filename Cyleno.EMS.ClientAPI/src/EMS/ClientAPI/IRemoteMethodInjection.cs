/*
 * An internal interface with two parameterless calls, Enter and Leave.
 */
namespace Cyleno.EMS.ClientAPI
{
    internal interface IRemoteMethodInjection
    {
        void Enter();
        void Leave();
    }
}
