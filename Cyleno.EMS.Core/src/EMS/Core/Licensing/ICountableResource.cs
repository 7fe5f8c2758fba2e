/*
 * Consumers report a resource count; the resource reports its current total and hands out a
 * CountedResourceToken for each consumer.
 */
namespace Cyleno.EMS.Core.Licensing
{
    public interface ICountableResourceConsumer
    {
        int ResourceCount { get; }
    }

    public interface ICountableResource
    {
        int CurrentResources { get; }
        CountedResourceToken CreateConsumer(ICountableResourceConsumer consumer);
    }
}
