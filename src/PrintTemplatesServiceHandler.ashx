<%@ WebHandler Language="C#" CodeBehind="PrintTemplatesServiceHandler.ashx.cs" Class="jsViewdemo.PrintTemplatesService" %>
