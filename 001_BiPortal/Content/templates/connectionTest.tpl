<html>
<body>
<h2>Email configuration completed</h2>
<p>Your email connection settings work.</p>
<p><a href="{{Url}}">{{Url}}</a></p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
