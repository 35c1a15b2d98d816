<%@ WebHandler Language="C#" CodeBehind="TourStatus.ashx.cs" Class="VelraVio.TourStatus" %>
