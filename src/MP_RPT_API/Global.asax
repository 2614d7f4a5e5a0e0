<%@ Application Codebehind="Global.asax.cs" Inherits="MP_RPT_API.WebApiApplication" Language="C#" %>
