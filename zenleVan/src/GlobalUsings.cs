// The collector's trace facility is 029's NTrace, as in 025.
global using NTrace = Cyleno.EMS.Common.Logging.NTrace;
// The API-level names of pieces 9 and 15 of EsxPerfCollector are 025's VcVersion.
global using ApiVersions = ixtaNex.Collectors.VcVersion;
global using API = ixtaNex.Collectors.VcVersion;
