<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="DeviceReport.aspx.cs" Inherits="VelraVio.DeviceReport" %>
