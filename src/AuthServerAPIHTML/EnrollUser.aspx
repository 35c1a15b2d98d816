<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="EnrollUser.aspx.cs" Inherits="AuthServerAPIHTML.EnrollUser" %>
