// The web console's LogonUserApi, compiled into this module, imports this namespace of the console;
// nothing in it is used here.
namespace Cyleno.Ves.UI.Utils
{
}
