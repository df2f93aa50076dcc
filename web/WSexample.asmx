<%@ WebService Language="C#" Class="WebService.WSexample" %>
