<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="UpdateTransactionStatus.aspx.cs" Inherits="AuthServerAPIHTML.UpdateTransactionStatus" %>
