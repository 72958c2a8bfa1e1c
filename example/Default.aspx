<%@ Page Language="C#" Inherits="Melreza.WebStore.Common.AssemblyExtension" %>
<html><body>Shop</body></html>
