<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ValidateOtp.aspx.cs" Inherits="AuthServerAPIHTML.ValidateOtp" %>
