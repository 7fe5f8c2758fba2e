namespace Cyleno.EMS.Core.Data.Model
{
}
