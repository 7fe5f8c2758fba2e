/*
 * Declares the callback signature that reports the end of engine initialization, with null meaning
 * success.
 */
namespace Cyleno.EMS.EMEngine
{
    public delegate void InitializeDone(System.Exception ex);
}
