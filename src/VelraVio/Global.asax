<%@ Application Codebehind="Global.asax.cs" Inherits="VelraVio.Global" Language="C#" %>
