#!/bin/bash
# Installs what the site needs (Debian packages), builds the SQL Server stand-in and the site, and
# starts the stand-in, fastcgi-mono-server4 and nginx on 127.0.0.1. Site: http://127.0.0.1:8080/
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN=/tmp/drate-run
SQL_PORT=14330; FCGI_PORT=9000; WEB_PORT=8080

if ! dpkg -s mono-complete mono-fastcgi-server4 nginx-light libgdiplus >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-fastcgi-server4 nginx-light libgdiplus >/dev/null
fi

"$ROOT/scripts/stop.sh" >/dev/null 2>&1 || true
mkdir -p "$RUN"
dotnet build -c Release -v q -nologo "$ROOT/stubs/SqlServer/SqlServer.csproj"
dotnet build -v q -nologo "$ROOT/src/DrateRo.csproj"

wait_for() { # url-or-port, what
  for i in $(seq 1 120); do
    if [[ "$1" == http* ]]; then curl -s -o /dev/null "$1" && return 0; else (echo >/dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0; fi
    sleep 1
  done
  echo "$2 did not start" >&2; return 1
}

cd "$ROOT"
nohup dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll $SQL_PORT "$ROOT/db" >"$RUN/sqlserver.log" 2>&1 &
echo $! >"$RUN/sqlserver.pid"
wait_for $SQL_PORT "SQL Server stand-in"

MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:$FCGI_PORT >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"
wait_for $FCGI_PORT "fastcgi-mono-server4"

sed -e "s#@RUN@#$RUN#g" -e "s#@ROOT@#$ROOT#g" -e "s#@WEB_PORT@#$WEB_PORT#g" -e "s#@FCGI_PORT@#$FCGI_PORT#g" \
  "$ROOT/scripts/nginx.conf" >"$RUN/nginx.conf"
nginx -c "$RUN/nginx.conf" -p "$RUN"
wait_for "http://127.0.0.1:$WEB_PORT/Login" "nginx"
curl -s -o /dev/null -m 300 "http://127.0.0.1:$WEB_PORT/Login"
echo "site: http://127.0.0.1:$WEB_PORT/"
