<html>
<body>
<h2>Asset shared</h2>
<p>The asset <a href="{{Asset Url}}">{{Asset Name}}</a> has been shared with you.</p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
