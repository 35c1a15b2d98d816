<%@ Application Codebehind="Global.asax.cs" Inherits="BeldeMex.Global" Language="C#" %>
