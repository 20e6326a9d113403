<html>
<body>
<h2>Ticket notes</h2>
<p>Notes have been added to your helpdesk ticket {{Title}}.</p>
<p><a href="{{Url}}">{{Url}}</a></p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
