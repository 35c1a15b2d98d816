<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ChartQr.aspx.cs" Inherits="VelraVio.ChartQr" %>
