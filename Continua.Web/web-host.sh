#!/usr/bin/env bash
# Starts or stops the web UI: Mono's fastcgi-mono-server4 serving this folder, behind nginx on
# 127.0.0.1:PORT. The services are reached at the stand-in server on CONTINUA_SERVICE_PORT.
#   Continua.Web/web-host.sh start [PORT] [RUNDIR]    (default 8080, /tmp/continua-web)
#   Continua.Web/web-host.sh stop [RUNDIR]
set -euo pipefail
app="$(cd "$(dirname "$0")" && pwd)"
case "${1:-}" in
start)
    port="${2:-8080}"; run="${3:-/tmp/continua-web}"
    mkdir -p "$run/tmp"; rm -f "$run/fcgi.sock"
    sed -e "s#RUN#$run#g" -e "s#PORT#$port#g" -e "s#APPROOT#$app#g" "$app/nginx.conf" > "$run/nginx.conf"
    TMPDIR="$run/tmp" setsid fastcgi-mono-server4 /applications=/:"$app" /socket=unix:"$run/fcgi.sock" >"$run/fcgi.log" 2>&1 </dev/null &
    echo $! > "$run/fcgi.pid"
    for _ in $(seq 100); do [ -S "$run/fcgi.sock" ] && break; sleep 0.1; done
    setsid nginx -c "$run/nginx.conf" -p "$run/" >"$run/nginx.out" 2>&1 </dev/null &
    for _ in $(seq 100); do [ -s "$run/nginx.pid" ] && break; sleep 0.1; done
    echo "http://127.0.0.1:$port/"
    ;;
stop)
    run="${2:-/tmp/continua-web}"
    kill "$(cat "$run/nginx.pid")" "$(cat "$run/fcgi.pid")" 2>/dev/null || true
    rm -f "$run/nginx.pid" "$run/fcgi.pid"
    ;;
*)
    echo "usage: $0 start [PORT] [RUNDIR] | stop [RUNDIR]" >&2; exit 2 ;;
esac
