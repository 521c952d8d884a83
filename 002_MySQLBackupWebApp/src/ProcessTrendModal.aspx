<%@ Page Language="C#" AutoEventWireup="true" Inherits="ProcessTrendModal" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Process Trend</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3 id="title"></h3>
        <div id="message"></div>
        <table id="trend" border="1">
            <thead><tr><th>Minute</th><th>CPU %</th><th>Memory %</th><th>Network MB</th></tr></thead>
            <tbody></tbody>
        </table>
    </form>
    <script type="text/javascript">
        // Reads the query string set by ProcessAnalysisReport's openProcessTrend and asks the page method for the data.
        var q = new URLSearchParams(window.location.search);
        var server = q.get('server') || '';
        if (server === 'ALL') server = '';
        var end = q.get('end') || '';
        if (/^\d{4}-\d{2}-\d{2}$/.test(end)) end += ' 23:59:59';
        document.getElementById('title').textContent = (q.get('process') || '') + ' ' + (q.get('name') || '');
        var xhr = new XMLHttpRequest();
        xhr.open('POST', 'ProcessTrendModal.aspx/GetTrendData', true);
        xhr.setRequestHeader('Content-Type', 'application/json; charset=utf-8');
        xhr.onload = function () {
            var r;
            try { r = JSON.parse(xhr.responseText).d; } catch (e) { r = { Success: false, Message: xhr.responseText }; }
            if (!r || !r.Success) { document.getElementById('message').textContent = r ? r.Message : 'No data'; return; }
            var body = document.querySelector('#trend tbody');
            for (var i = 0; i < r.Timestamps.length; i++) {
                var tr = document.createElement('tr');
                [r.Timestamps[i], r.CPU[i], r.Memory[i], r.Network[i]].forEach(function (v) {
                    var td = document.createElement('td'); td.textContent = v; tr.appendChild(td);
                });
                body.appendChild(tr);
            }
            document.getElementById('message').textContent = r.DataPoints + ' data points';
        };
        xhr.send(JSON.stringify({ processName: q.get('process') || '', serverGuid: server, startDate: q.get('start') || '', endDate: end }));
    </script>
</body>
</html>
