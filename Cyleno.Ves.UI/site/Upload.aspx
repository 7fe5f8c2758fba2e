<%@ Page Language="C#" Inherits="Cyleno.Ves.UI.Upload" %>
