<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Listener.aspx.cs" Inherits="AuthServerAPIHTML.Listener" %>
