<html>
<body>
<h2>Ticket assigned</h2>
<p>The helpdesk ticket {{Title}} has been assigned to you.</p>
<p><a href="{{Url}}">{{Url}}</a></p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
