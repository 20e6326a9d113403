<html>
<body>
<h2>New assets synced</h2>
<p>{{Source System Name}}: {{Description}}<br/>{{New Assets}}</p>
<p><a href="{{Url}}">{{Url}}</a></p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
