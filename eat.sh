#!/usr/bin/env bash
# EAT from one command each:
#   ./eat.sh start   build, then start the site on http://127.0.0.1:8080/ with the SharePoint stand-in (:8091)
#                    and the SMTP sink (:2525); logs and pids in .run/
#   ./eat.sh stop    stop what start began
#   ./eat.sh test    build and run every test (starts everything, runs the tests, stops it again)
set -uo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN=$ROOT/.run
SP_PORT=8091

build() {
    "$ROOT/scripts/install-deps.sh" || exit 1
    dotnet build "$ROOT/EAT.sln" -nologo -v q || exit 1
}

# start_bg NAME COMMAND...: runs the command in its own process group, unless it already runs
start_bg() {
    local name=$1; shift
    if [ -f "$RUN/$name.pid" ] && kill -0 "$(cat "$RUN/$name.pid")" 2>/dev/null; then return; fi
    setsid "$@" >"$RUN/logs/$name.log" 2>&1 < /dev/null &
    echo $! >"$RUN/$name.pid"
}

wait_url() {
    for _ in $(seq 1 120); do
        curl -s -o /dev/null -m 5 "$1" && return 0
        sleep 1
    done
    echo "Not answering: $1" >&2; return 1
}

start() {
    build
    mkdir -p "$RUN/logs" "$RUN/tmp"
    start_bg sharepoint dotnet "$ROOT/stubs/SharePointStandIn/bin/Debug/net10.0/SharePointStandIn.dll" $SP_PORT
    start_bg smtp /usr/bin/python3 -u -m smtpd -n -c DebuggingServer 127.0.0.1:2525
    start_bg fastcgi fastcgi-mono-server4 /applications=/:"$ROOT/002_EATPresentation/" /socket=tcp:127.0.0.1:9000
    start_bg nginx nginx -p "$RUN/" -c "$ROOT/deploy/nginx.conf" -g "daemon off;"
    wait_url http://127.0.0.1:$SP_PORT/ && wait_url http://127.0.0.1:8080/Default/getVersion || exit 1
    echo "EAT is at http://127.0.0.1:8080/ (SharePoint stand-in http://127.0.0.1:$SP_PORT, mails in .run/logs/smtp.log)"
}

stop() {
    for name in nginx fastcgi smtp sharepoint; do
        if [ -f "$RUN/$name.pid" ]; then
            kill -TERM -- "-$(cat "$RUN/$name.pid")" 2>/dev/null
            rm -f "$RUN/$name.pid"
        fi
    done
    return 0
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    test)
        stop; start
        # the tests save preferences through the site: keep the user's file as it was
        cp "$ROOT/002_EATPresentation/Preference.properties" "$RUN/Preference.properties"
        dotnet test "$ROOT/004_EATTests" -nologo
        rc=$?
        stop
        cp "$RUN/Preference.properties" "$ROOT/002_EATPresentation/Preference.properties"
        exit $rc ;;
    *) echo "usage: $0 start|stop|test" >&2; exit 2 ;;
esac
