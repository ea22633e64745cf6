<%@ Application Inherits="Pulse.Web.MvcApplication" Language="C#" %>
