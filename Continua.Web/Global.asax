<%@ Application Inherits="Continua.Web.MvcApplication" Language="C#" %>
