<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SendOTP.aspx.cs" Inherits="AuthServerAPIHTML.SendOTP" %>
