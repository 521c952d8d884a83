#!/usr/bin/env bash
# Starts the web application (002) on 127.0.0.1: the SQL Server stand-in on 1433 if nothing listens
# there yet, fastcgi-mono-server4 on the web root 002_MySQLBackupWebApp/src, and nginx with the
# project's 002_MySQLBackupWebApp/nginx.conf in front of it; waits until the login page answers
# and prints the address. Build first (dotnet build BackEnd.slnx).
#   bash start-web.sh [PORT]        start on 127.0.0.1:PORT (default 8080)
#   bash start-web.sh stop [PORT]   stop what the start on that port started
# Run folder (pids, logs, nginx's files): /tmp/sqlplanner/web-PORT. The FastCGI server runs in
# the web root, so Web.config's relative ConsoleApplicationPath / OS_Srvr_ConsoleApplicationPath
# name the built 003 and 001 programs; stubs/TaskScheduler (schtasks, cmd.exe) is first on its PATH.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")" && pwd)"
WEBROOT="$ROOT/002_MySQLBackupWebApp/src"
SQL_PORT=1433   # the port that Web.config's SQLPlanner_Compact_DB names

action=start
if [ "${1:-}" = stop ] || [ "${1:-}" = start ]; then action="$1"; shift; fi
PORT="${1:-8080}"
RUN="/tmp/sqlplanner/web-$PORT"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
alive() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
stop_pid() {
    local f="$1"
    if alive "$f"; then
        local pid; pid="$(cat "$f")"
        kill "$pid" 2>/dev/null || true
        for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
        kill -9 "$pid" 2>/dev/null || true
    fi
    rm -f "$f"
}

if [ "$action" = stop ]; then
    stop_pid "$RUN/nginx.pid"
    stop_pid "$RUN/fastcgi.pid"
    stop_pid "$RUN/standin.pid"
    rm -rf "$RUN/tmp" "$RUN/temp"   # the compiled pages and nginx's buffers; the logs stay
    echo "Stopped the web application on 127.0.0.1:$PORT"
    exit 0
fi

[ -f "$WEBROOT/bin/MySQLBackupWebApp.dll" ] || { echo "Build first: dotnet build BackEnd.slnx" >&2; exit 1; }
# Mono starts a program named by a relative path (ConsoleApplicationPath, OS_Srvr_ConsoleApplicationPath) only
# when the file is executable, and the build leaves .exe files without that bit.
chmod +x "$ROOT/003_SQLTaskRunConsoleApp/bin/Debug/SQLTaskRunConsoleApp.exe" \
    "$ROOT/001_DomainServerMonitoringSQLiteWinR/bin/Debug/DomainServerMonitoringSQLiteWinRM_W.exe"
if alive "$RUN/nginx.pid" && alive "$RUN/fastcgi.pid"; then
    echo "Web application already running: http://127.0.0.1:$PORT/"
    exit 0
fi
listening "$PORT" && { echo "Port $PORT is in use" >&2; exit 1; }
mkdir -p "$RUN/logs" "$RUN/temp" /tmp/sqlplanner/log
export MONO_IOMAP=all
export PATH="$ROOT/stubs/TaskScheduler:$PATH"
export SCHTASKS_STORE="${SCHTASKS_STORE:-/tmp/sqlplanner/schtasks/tasks.tsv}"

# The SQL Server stand-in, unless one already listens (its data stays in /tmp/sqlplanner/standin-data).
if ! listening "$SQL_PORT"; then
    mkdir -p /tmp/sqlplanner/standin-data
    nohup mono "$ROOT/stubs/SqlServerStandIn/bin/Debug/SqlServerStandIn.exe" "$SQL_PORT" --db "$ROOT/Database" \
        --data /tmp/sqlplanner/standin-data > "$RUN/standin.log" 2>&1 < /dev/null &
    echo $! > "$RUN/standin.pid"
    for _ in $(seq 120); do grep -q listening "$RUN/standin.log" && break; alive "$RUN/standin.pid" || break; sleep 0.5; done
    grep -q listening "$RUN/standin.log" || { cat "$RUN/standin.log" >&2; echo "The SQL Server stand-in did not start" >&2; exit 1; }
fi

# The FastCGI server on the first free port above PORT.
FCGI_PORT=$((PORT + 1))
while listening "$FCGI_PORT"; do FCGI_PORT=$((FCGI_PORT + 1)); done
# Its own temporary folder: ASP.NET keeps the compiled pages there, and instances that share one disturb each other.
rm -rf "$RUN/tmp"; mkdir -p "$RUN/tmp"
(cd "$WEBROOT" && TMPDIR="$RUN/tmp" exec nohup fastcgi-mono-server4 "/applications=/:$WEBROOT/" "/socket=tcp:127.0.0.1:$FCGI_PORT" \
    > "$RUN/fastcgi.log" 2>&1 < /dev/null) &
echo $! > "$RUN/fastcgi.pid"

sed -e "s#@PORT@#$PORT#g; s#@FCGI_PORT@#$FCGI_PORT#g; s#@WEBROOT@#$WEBROOT#g" \
    "$ROOT/002_MySQLBackupWebApp/nginx.conf" > "$RUN/nginx.conf"
NGINX="$(command -v nginx || echo /usr/sbin/nginx)"   # /usr/sbin is not on every user's PATH
"$NGINX" -p "$RUN/" -e "$RUN/logs/error.log" -c "$RUN/nginx.conf" > "$RUN/logs/nginx.out" 2>&1 < /dev/null \
    || { cat "$RUN/logs/nginx.out" >&2; bash "$0" stop "$PORT" > /dev/null; exit 1; }

# Wait (up to two minutes) until the login page answers; the first request compiles it.
deadline=$((SECONDS + 120))
while [ $SECONDS -lt $deadline ] && alive "$RUN/fastcgi.pid"; do
    status="$(timeout 30 bash -c 'exec 3<>"/dev/tcp/127.0.0.1/$1"
                 printf "GET /Login.aspx HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n" >&3
                 head -n 1 <&3' - "$PORT" 2>/dev/null || true)"
    case "$status" in *" 200 "*) echo "Web application: http://127.0.0.1:$PORT/"; exit 0 ;; esac
    sleep 0.5
done
tail -n 30 "$RUN/fastcgi.log" >&2
echo "The web application did not answer on 127.0.0.1:$PORT" >&2
bash "$0" stop "$PORT" > /dev/null
exit 1
