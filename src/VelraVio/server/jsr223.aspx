<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="jsr223.aspx.cs" Inherits="VelraVio.server.HealthCheck" %>
