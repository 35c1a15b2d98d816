<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Logger.aspx.cs" Inherits="AuthServerAPIHTML.Logger" %>
