<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="CreateServerChallenge.aspx.cs" Inherits="AuthServerAPIHTML.CreateServerChallenge" %>
