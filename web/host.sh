#!/bin/bash
# Hosts WSexample.asmx and WebServicePerfTest.asmx on http://127.0.0.1:8089/:
# fastcgi-mono-server4 (Debian's mono-fastcgi-server4, on 127.0.0.1:9089) behind nginx (nginx-light).
#   web/host.sh start   builds the two services into web/bin if needed, starts both
#   web/host.sh stop    stops the two processes that start started (their pid files in web/run)
set -e
WEB="$(cd "$(dirname "$0")" && pwd)"
RUN="$WEB/run"
ROOT="$(dirname "$WEB")"

running() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }

start() {
  if running "$RUN/fastcgi.pid" || running "$RUN/nginx.pid"; then
    echo "already running (web/host.sh stop first)" >&2; exit 1
  fi
  for p in WSexample/WSexample WebServicePerfTest/WebServicePerfTest; do
    dll="$WEB/bin/$(basename $p).dll"
    if [ ! -f "$dll" ] || [ -n "$(find "$ROOT/$p.csproj" "$(dirname "$ROOT/$p")/src" -newer "$dll")" ]; then
      dotnet build "$ROOT/$p.csproj" -nologo -v q -o "$WEB/bin" >&2
    fi
  done
  mkdir -p "$RUN"
  sed -e "s|@WEB@|$WEB|g" -e "s|@RUN@|$RUN|g" "$WEB/nginx.conf" > "$RUN/nginx.conf"

  fastcgi-mono-server4 /applications=/:"$WEB" /socket=tcp:127.0.0.1:9089 \
    </dev/null >"$RUN/fastcgi.log" 2>&1 &
  echo $! > "$RUN/fastcgi.pid"
  nginx -p "$RUN" -e "$RUN/nginx-error.log" -c "$RUN/nginx.conf" </dev/null >>"$RUN/nginx-error.log" 2>&1 \
    || { echo "nginx did not start; see $RUN/nginx-error.log" >&2; stop; exit 1; }

  for i in $(seq 1 100); do
    running "$RUN/fastcgi.pid" && (: </dev/tcp/127.0.0.1/9089) 2>/dev/null && running "$RUN/nginx.pid" && { echo "web services at http://127.0.0.1:8089/"; return; }
    running "$RUN/fastcgi.pid" || break
    sleep 0.2
  done
  echo "host did not start; see $RUN" >&2; stop; exit 1
}

stop() {
  for f in nginx fastcgi; do
    if running "$RUN/$f.pid"; then
      pid="$(cat "$RUN/$f.pid")"
      kill "$pid"
      for i in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    fi
    rm -f "$RUN/$f.pid"
  done
}

case "$1" in
  start) start ;;
  stop) stop ;;
  *) echo "Use: web/host.sh start|stop" >&2; exit 2 ;;
esac
