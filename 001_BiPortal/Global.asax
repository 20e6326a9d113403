<%@ Application Codebehind="Global.asax.cs" Inherits="BiPortal.MvcApplication" Language="C#" %>
