<%@ WebHandler Language="C#" CodeBehind="PrintTemplatesUpgrade.ashx.cs" Class="jsViewdemo.PrintTemplatesUpgrade" %>
