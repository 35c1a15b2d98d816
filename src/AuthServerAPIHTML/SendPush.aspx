<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SendPush.aspx.cs" Inherits="AuthServerAPIHTML.SendPush" %>
