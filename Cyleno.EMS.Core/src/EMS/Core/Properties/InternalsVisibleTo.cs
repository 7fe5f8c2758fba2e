using System.Runtime.CompilerServices;

// The collectors manager (001) reads the SSH passwords the state keeps protected (Security).
[assembly: InternalsVisibleTo("Cyleno.EMS.CollectorManager")]
