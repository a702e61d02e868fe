<%@ Application Codebehind="src/Global.asax.cs" Inherits="EAT.Presentation.MvcApplication" Language="C#" %>
