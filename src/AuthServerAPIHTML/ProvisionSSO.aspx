<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ProvisionSSO.aspx.cs" Inherits="AuthServerAPIHTML.ProvisionSSO" %>
