<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ProvisionQRCode.aspx.cs" Inherits="AuthServerAPIHTML.ProvisionQRCode" %>
