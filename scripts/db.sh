#!/usr/bin/env bash
# Starts or stops the local PostgreSQL that stands in for the lab system's database:
# a private cluster on 127.0.0.1:$RESULTADO_PGPORT with the database "smart", its schema loaded.
#   scripts/db.sh start [DIR...]   start it and write "c:\smart\smart.ini" into each DIR
#   scripts/db.sh stop
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
PATH="$PATH:$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | tail -1)"
export LC_ALL=C.UTF-8
PORT="${RESULTADO_PGPORT:-55432}"
DATA="${RESULTADO_PGDATA:-/tmp/resultado-pgdata-$(echo "$ROOT" | md5sum | cut -c1-8)}"
RUN=()
if [ "$(id -u)" = 0 ]; then RUN=(runuser -u postgres --); fi

smart_ini() {
    printf '[SMART]\nServerName=127.0.0.1:%s\nUserId=smart\nLogPass=smart\nDatabase=smart\nDBMS=POSTGRES\nDSN=smart\n' "$PORT" > "$1/c:\\smart\\smart.ini"
}

case "${1:-start}" in
start)
    if [ ! -f "$DATA/PG_VERSION" ]; then
        mkdir -p "$DATA"
        [ "$(id -u)" = 0 ] && chown postgres "$DATA"
        "${RUN[@]}" initdb -D "$DATA" -U postgres -A trust >/dev/null
    fi
    if ! "${RUN[@]}" pg_ctl -D "$DATA" status >/dev/null 2>&1; then
        "${RUN[@]}" pg_ctl -D "$DATA" -l "$DATA/server.log" -w \
            -o "-p $PORT -k /tmp -c listen_addresses=127.0.0.1" start >/dev/null
    fi
    PSQL=(psql -h 127.0.0.1 -p "$PORT" -U postgres -v ON_ERROR_STOP=1 -q)
    if [ -z "$("${PSQL[@]}" -tAc "SELECT 1 FROM pg_database WHERE datname = 'smart'")" ]; then
        "${PSQL[@]}" -c "CREATE ROLE smart LOGIN SUPERUSER PASSWORD 'smart'" \
                     -c "CREATE DATABASE smart OWNER smart" \
                     -c "CREATE DATABASE hangfire OWNER smart" -c "CREATE DATABASE hangfire_retroativo OWNER smart" \
                     -c "ALTER DATABASE smart SET datestyle = 'ISO, DMY'"
        "${PSQL[@]}" -d smart -f "$ROOT/stubs/db/lab.sql" -f "$ROOT/Resultado.TELBELOR/sql/integracao.sql"
    fi
    shift || true
    for dir in "$@"; do mkdir -p "$dir"; smart_ini "$dir"; done
    ;;
stop)
    "${RUN[@]}" pg_ctl -D "$DATA" -m fast stop >/dev/null 2>&1 || true
    ;;
esac
