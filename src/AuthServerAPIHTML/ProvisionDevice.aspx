<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ProvisionDevice.aspx.cs" Inherits="AuthServerAPIHTML.ProvisionDevice" %>
