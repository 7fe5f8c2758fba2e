<%@ WebHandler Language="C#" Class="Cyleno.Ves.UI.JayrockHandler" %>
