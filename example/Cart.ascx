<%@ Control Language="C#" Inherits="Shop.Cart" %>
<div>Cart</div>
