<html>
<body>
<h2>Ticket cancelled</h2>
<p>The helpdesk ticket {{Title}} assigned to you has been cancelled by the user.</p>
<p><a href="{{Url}}">{{Url}}</a></p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
