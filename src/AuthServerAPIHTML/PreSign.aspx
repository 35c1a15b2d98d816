<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PreSign.aspx.cs" Inherits="AuthServerAPIHTML.PreSign" %>
