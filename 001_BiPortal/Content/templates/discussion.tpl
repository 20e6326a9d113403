<html>
<body>
<h2>New reply</h2>
<p>Someone has replied to the discussion {{Title}} that you are watching.</p>
<p><a href="{{Url}}">{{Url}}</a></p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
