/*
 * Client objects resolve their dependencies against a pipeline execution context.
 */
namespace Cyleno.Psves
{
    public interface IClientObject<T>
    {
        T ResolveDependencies(PipelineExecutionContext executionContext);
    }
}
