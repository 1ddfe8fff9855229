<%-- The example site standing in for the Episerver host site: see Global.cs. --%>
<%@ Application Inherits="Example.Global" Language="C#" %>
