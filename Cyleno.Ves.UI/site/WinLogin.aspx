<%@ Page Language="C#" Inherits="Cyleno.Ves.UI.WinLogin" %>
