<html>
<body>
<h2>Subscription expiry</h2>
<p>Your subscription will expire in {{Expires In}} days.</p>
<p><a href="{{Url}}">{{Url}}</a></p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
