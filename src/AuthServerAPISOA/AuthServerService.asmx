<%@ WebService Language="C#" Class="AuthServerAPISOA.AuthServerService" CodeBehind="AuthServerService.asmx.cs" %>
