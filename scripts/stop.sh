#!/bin/bash
# Stops what start.sh started.
RUN=/tmp/drate-run
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null
for p in fastcgi sqlserver; do
  [ -f "$RUN/$p.pid" ] && kill "$(cat "$RUN/$p.pid")" 2>/dev/null
  rm -f "$RUN/$p.pid"
done
exit 0
