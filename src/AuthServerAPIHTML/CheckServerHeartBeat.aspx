<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="CheckServerHeartBeat.aspx.cs" Inherits="AuthServerAPIHTML.CheckServerHeartBeat" %>
