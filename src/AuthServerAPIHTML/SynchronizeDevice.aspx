<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SynchronizeDevice.aspx.cs" Inherits="AuthServerAPIHTML.SynchronizeDevice" %>
