// 005 names 028's view classes by their earlier Vem* names.
global using VemTarget = Cyleno.EMS.ClientApi.Ext.View.RalvovelTarget;
global using VemCollector = Cyleno.EMS.ClientApi.Ext.View.RalvovelCollector;
global using VemMonGroup = Cyleno.EMS.ClientApi.Ext.View.RalvovelMonGroup;
global using VemHypervServer = Cyleno.EMS.ClientApi.Ext.View.RalvovelHypervServer;
