<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="MessageReceiver.aspx.cs" Inherits="AuthServerAPIHTML.MessageReceiver" %>
