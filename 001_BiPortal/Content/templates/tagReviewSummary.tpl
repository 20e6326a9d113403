<html>
<body>
<h2>Tag review summary</h2>
<p>{{Title}}<br/>{{Description}}<br/>New tags ({{Total New Tags}}): {{New Tags}}<br/>Unpublished tags ({{Total Unpublished Tags}}): {{Unpublished Tags}}</p>
<p><a href="{{Url}}">{{Url}}</a></p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
