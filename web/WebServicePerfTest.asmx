<%@ WebService Language="C#" Class="WebServicePerfTest" %>
