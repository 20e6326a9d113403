<html>
<body>
<h2>Source system sync error</h2>
<p>There was an error when syncing {{Source System Name}}: {{Reason}}</p>
<p><a href="{{Url}}">{{Url}}</a></p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
