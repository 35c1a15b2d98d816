<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ProvisionSSOApps.aspx.cs" Inherits="AuthServerAPIHTML.ProvisionSSOApps" %>
