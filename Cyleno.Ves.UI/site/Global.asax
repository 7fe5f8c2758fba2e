<%@ Application Language="C#" Inherits="Cyleno.Ves.UI.Application" %>
