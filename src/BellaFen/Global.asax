<%@ Application Codebehind="Global.asax.cs" Inherits="BellaFen.Global" Language="C#" %>
