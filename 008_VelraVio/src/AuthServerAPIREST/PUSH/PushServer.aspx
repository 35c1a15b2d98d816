<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PushServer.aspx.cs" Inherits="AuthServerAPIREST.PUSH.PushServer" %>
