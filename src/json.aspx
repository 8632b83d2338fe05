<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="json.cs" Inherits="jsViewdemo.test" %>

<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title>jsViewdemo</title>
</head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
