<%@ Application Codebehind="Global.asax.cs" Inherits="DrateRo.MvcApplication" Language="C#" %>
