<html>
<body>
<h2>Ticket raised</h2>
<p>Raised by {{Created By}} on {{Raised On}}: {{Title}}<br/>{{Description}}<br/>Tags: {{Tags}}</p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
