<html>
<body>
<h2>Tag published</h2>
<p>Your tag {{Title}} has been published.</p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
