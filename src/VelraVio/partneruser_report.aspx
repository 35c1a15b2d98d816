<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="partneruser_report.aspx.cs" Inherits="VelraVio.PartnerUserReport" %>
