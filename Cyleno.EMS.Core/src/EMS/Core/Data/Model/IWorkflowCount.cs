/*
 * Exposes the total workflow count of an object as an integer.
 */
namespace Cyleno.EMS.Core.Data.Model
{
    public interface IWorkflowCount
    {
        int WorkflowTotal { get; }
    }
}
