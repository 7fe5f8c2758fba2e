// The collector's trace facility is 029's NTrace.
global using NTrace = Cyleno.EMS.Common.Logging.NTrace;
