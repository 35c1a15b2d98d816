<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="GetSystemTime.aspx.cs" Inherits="AuthServerAPIHTML.GetSystemTime" %>
