<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AuditExport.aspx.cs" Inherits="VelraVio.AuditExport" %>
