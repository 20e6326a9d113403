<html>
<body>
<h2>Ticket status</h2>
<p>The status of your helpdesk ticket {{Title}} has changed.</p>
<p><a href="{{Url}}">{{Url}}</a></p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
