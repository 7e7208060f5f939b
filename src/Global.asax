<%@ Application Inherits="eCoSticker.MvcApplication" Language="C#" %>
