<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ActivateDevice.aspx.cs" Inherits="AuthServerAPIHTML.ActivateDevice" %>
