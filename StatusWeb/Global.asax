<%@ Application ClassName="StatusWebApplication" Inherits="ASP.global_asax" Language="C#" %>
