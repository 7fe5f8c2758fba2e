// The collector's trace facility is 029's NTrace (as in 025).
global using NTrace = Cyleno.EMS.Common.Logging.NTrace;
