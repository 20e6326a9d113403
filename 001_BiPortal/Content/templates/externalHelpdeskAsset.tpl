<html>
<body>
<h2>Ticket raised for an asset</h2>
<p>Raised by {{Created By}} on {{Raised On}}: {{Title}}<br/>{{Description}}<br/>Tags: {{Tags}}<br/>Asset: <a href="{{Asset Url}}">{{Asset Name}}</a></p>
<p><a href="{{NodeUrl}}">{{NodeUrl}}</a></p>
</body>
</html>
